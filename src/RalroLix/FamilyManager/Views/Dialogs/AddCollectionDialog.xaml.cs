/*
 * Validates a name and picks an icon from the chosen combo item. It then builds a new collection
 * item with a fresh id and the current local time, and exposes it through CreatedCollection when
 * the dialog returns true. Nothing here stores the collection.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RalroLix.FamilyManager.Models;

namespace RalroLix.FamilyManager.Views.Dialogs
{
    public partial class AddCollectionDialog : Window
    {
        /// <summary>
        /// Stays null unless Create passes validation.
        /// </summary>
        public CollectionItem CreatedCollection { get; private set; }

        public AddCollectionDialog()
        {
            InitializeComponent();
        }

        private void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            // A blank or whitespace-only name keeps the dialog open.
            if (string.IsNullOrWhiteSpace(TxtName.Text))
            {
                MessageBox.Show("Please enter a collection name.", "RalroLix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var selectedIconEmoji = "📁";
            if (CmbIcon.SelectedItem is ComboBoxItem item && item.Content != null)
            {
                var content = item.Content.ToString();
                // The icon is the text before the first space of the combo item's content. It
                // defaults to the folder icon when nothing is selected.
                selectedIconEmoji = content?.Split(' ')[0] ?? "📁";
            }

            CreatedCollection = new CollectionItem
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = TxtName.Text.Trim(),
                Description = TxtDesc.Text.Trim(),
                Icon = selectedIconEmoji,
                CreatedAt = DateTime.Now
            };

            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}

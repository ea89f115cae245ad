/*
 * Lets the user pick or type a folder and a name, then validates both. It builds a new enabled
 * library item with a fresh id and the current local time. The result is exposed through
 * CreatedLibrary only when the dialog returns true, and the caller then adds and scans it.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using RalroLix.FamilyManager.Models;

namespace RalroLix.FamilyManager.Views.Dialogs
{
    public partial class AddLibraryDialog : Window
    {
        /// <summary>
        /// Stays null unless Add passes both checks.
        /// </summary>
        public LibraryItem CreatedLibrary { get; private set; }

        public AddLibraryDialog()
        {
            InitializeComponent();
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "Select Revit Family Library Directory";
                dialog.ShowNewFolderButton = true;
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    TxtPath.Text = dialog.SelectedPath;
                    // The name is filled in only while it is empty, from the folder's last
                    // segment; for example, C:\Libs\Doors gives Doors.
                    if (string.IsNullOrWhiteSpace(TxtName.Text))
                    {
                        TxtName.Text = Path.GetFileName(dialog.SelectedPath);
                    }
                }
            }
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtName.Text))
            {
                MessageBox.Show("Please enter a valid library name.", "RalroLix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Existence is checked on the untrimmed text at click time, while the stored path is
            // trimmed.
            if (string.IsNullOrWhiteSpace(TxtPath.Text) || !Directory.Exists(TxtPath.Text))
            {
                MessageBox.Show("Please choose an existing folder path.", "RalroLix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var selectedType = "Local";
            if (CmbType.SelectedItem is ComboBoxItem item && item.Content != null)
            {
                // The library type is the selected combo item's text, and it falls back to Local.
                selectedType = item.Content.ToString() ?? "Local";
            }

            CreatedLibrary = new LibraryItem
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = TxtName.Text.Trim(),
                Path = TxtPath.Text.Trim(),
                Type = selectedType,
                IsEnabled = true,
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

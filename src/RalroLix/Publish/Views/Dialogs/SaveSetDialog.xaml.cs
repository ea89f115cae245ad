/*
 * Code-behind for a modal dialog that binds a SaveSetDialogViewModel and closes with DialogResult
 * true only when SetName holds visible text.
 */
using System.Windows;
using RalroLix.Publish.ViewModels;

namespace RalroLix.Publish.Views.Dialogs
{
    public partial class SaveSetDialog : Window
    {
        public SaveSetDialogViewModel ViewModel { get; }

        public SaveSetDialog(SaveSetDialogViewModel vm)
        {
            InitializeComponent();
            ViewModel = vm;
            DataContext = vm;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Null, empty or whitespace-only names such as "   " are refused with a warning, and
            // the dialog stays open.
            if (string.IsNullOrWhiteSpace(ViewModel.SetName))
            {
                MessageBox.Show("Please enter a valid Set name.", "RalroLix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Setting DialogResult to true makes ShowDialog return true to the caller.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}

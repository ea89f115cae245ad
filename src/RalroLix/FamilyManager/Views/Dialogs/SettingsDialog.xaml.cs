/*
 * Shows the settings view model it is given as the binding source; Done only closes the dialog,
 * without setting a result.
 */
using System.Windows;
using RalroLix.FamilyManager.ViewModels;

namespace RalroLix.FamilyManager.Views.Dialogs
{
    public partial class SettingsDialog : Window
    {
        public SettingsDialog(SettingsViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        private void BtnDone_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

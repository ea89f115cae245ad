/*
 * Code-behind for the modal naming-rule builder. All editing goes through the bound
 * NamingRuleDialogViewModel; Apply closes with DialogResult true so the caller takes vm.Config.
 */
using System.Windows;
using RalroLix.Publish.ViewModels;

namespace RalroLix.Publish.Views.Dialogs
{
    public partial class NamingRuleDialog : Window
    {
        public NamingRuleDialogViewModel ViewModel { get; }

        public NamingRuleDialog(NamingRuleDialogViewModel vm)
        {
            InitializeComponent();
            ViewModel = vm;
            DataContext = vm;
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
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

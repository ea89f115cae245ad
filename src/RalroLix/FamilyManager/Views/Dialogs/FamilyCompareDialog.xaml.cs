/*
 * Shows the comparison view model it is given as the binding source; closing it sets no dialog
 * result.
 */
using System.Windows;
using RalroLix.FamilyManager.ViewModels;

namespace RalroLix.FamilyManager.Views.Dialogs
{
    public partial class FamilyCompareDialog : Window
    {
        public FamilyCompareDialog(FamilyCompareViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

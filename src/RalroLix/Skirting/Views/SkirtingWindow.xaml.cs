/*
 * Code-behind of the skirting window: binds the view model; the buttons go through its commands.
 */
using System.Windows;
using RalroLix.Skirting.ViewModels;

namespace RalroLix.Skirting.Views
{
    public partial class SkirtingWindow : Window
    {
        public SkirtingWindow(SkirtingViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

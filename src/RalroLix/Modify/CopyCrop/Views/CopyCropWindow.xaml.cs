/*
 * Code-behind for a modal dialog whose result is set on two paths. The view model's RequestClose
 * event closes it with DialogResult true, and the Cancel button closes it with false.
 */
using RalroLix.Modify.CopyCrop.ViewModels;
using System.Windows;

namespace RalroLix.Modify.CopyCrop.Views
{
    public partial class CopyCropWindow : Window
    {
        public CopyCropViewModel ViewModel { get; }

        public CopyCropWindow(CopyCropViewModel viewModel)
        {
            InitializeComponent();

            // Tạo đối tượng hoặc thuộc tính (ViewModel) hoặc khởi tạo (InitializeComponent)
            ViewModel = viewModel;
            DataContext = viewModel;

            if (ViewModel != null)
            {
                ViewModel.RequestClose += () =>
                {
                    // Setting DialogResult requires the window to have been opened with
                    // ShowDialog.
                    DialogResult = true;
                    Close();
                };
            }
        }

        // Hàm thực thi
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}

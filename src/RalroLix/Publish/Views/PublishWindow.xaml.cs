/*
 * The Publication Manager window: a three-step wizard (sheets and views, formats, publish) whose
 * every control binds to PublishViewModel. It is shown modeless so Revit keeps processing the
 * external event the view model raises.
 */
using System.Windows;
using RalroLix.Publish.ViewModels;

namespace RalroLix.Publish.Views
{
    public partial class PublishWindow : Window
    {
        public PublishWindow(PublishViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}

/*
 * Shows a ScheduleSyncViewModel as its data context inside a window whose body is an empty grid.
 */
using System.Windows;
using RalroLix.Publish.ScheduleSync.ViewModels;

namespace RalroLix.Publish.ScheduleSync.Views
{
    public partial class ScheduleSyncWindow : Window
    {
        public ScheduleSyncWindow(ScheduleSyncViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}

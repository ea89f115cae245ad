/*
 * Turns the review view model's cancel and apply callbacks into a false or true DialogResult
 * before closing, replacing any callbacks already set. The apply request argument is not used, and
 * WPF allows DialogResult only on a window opened with ShowDialog.
 */
using System.Windows;
using RalroLix.FamilyManager.Sync.ViewModels;

namespace RalroLix.FamilyManager.Sync.Views.Dialogs
{
    public partial class SyncReviewDialog : Window
    {
        public SyncReviewViewModel ViewModel { get; }

        public SyncReviewDialog(SyncReviewViewModel vm)
        {
            InitializeComponent();
            ViewModel = vm;
            DataContext = ViewModel;

            ViewModel.OnCancelRequested = () =>
            {
                DialogResult = false;
                Close();
            };

            ViewModel.OnApplySyncRequested = (req) =>
            {
                DialogResult = true;
                Close();
            };
        }
    }
}

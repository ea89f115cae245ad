/*
 * The page of duplicate groups; its DataContext is the window's DuplicateDetectionV2ViewModel.
 */
using System.Windows.Controls;

namespace RalroLix.FamilyManager.Duplicates.Views
{
    public partial class DuplicateGroupsPage : UserControl
    {
        public DuplicateGroupsPage()
        {
            InitializeComponent();
        }
    }
}

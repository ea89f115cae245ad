/*
 * The page of duplicate pairs; its DataContext is the window's DuplicateDetectionViewModel.
 */
using System.Windows.Controls;

namespace RalroLix.FamilyManager.Views
{
    public partial class DuplicatesPage : UserControl
    {
        public DuplicatesPage()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for the wall-finish panel, which only loads its XAML layout.
 */
using System.Windows.Controls;

namespace RalroLix.WallFinish.Views
{
    public partial class WallFinishView : UserControl
    {
        public WallFinishView()
        {
            InitializeComponent();
        }
    }
}

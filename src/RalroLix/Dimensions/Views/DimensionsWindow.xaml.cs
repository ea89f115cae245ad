/*
 * The modeless dimensioning window: one tab hosts the interior (room) view, the other the exterior
 * (facade) view, each bound to its own view model.
 */
using System.Windows;
using RalroLix.Dimensions.Exterior;
using RalroLix.Dimensions.Interior;

namespace RalroLix.Dimensions.Views
{
    public partial class DimensionsWindow : Window
    {
        public DimensionsWindow(InteriorDimensionsViewModel interiorViewModel, ExteriorDimensionsViewModel exteriorViewModel)
        {
            InitializeComponent();
            InteriorTab.Content = new InteriorDimensionsView(interiorViewModel);
            ExteriorTab.Content = new ExteriorDimensionsView(exteriorViewModel);
        }

        /// <summary>
        /// 0 shows the interior tab, 1 the exterior tab; other values are ignored.
        /// </summary>
        public void SelectTab(int index)
        {
            if (index >= 0 && index < Tabs.Items.Count)
                Tabs.SelectedIndex = index;
        }
    }
}

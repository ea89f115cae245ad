/*
 * Code-behind for the exterior dimensions panel: the view-model constructor sets the view model as
 * DataContext, and the button wired in XAML closes whatever window hosts the control.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

using Wp = System.Windows;

namespace RalroLix.Dimensions.Exterior {
    public partial class ExteriorDimensionsView : UserControl {
        public ExteriorDimensionsView() {
            this.InitializeComponent();
        }

        public ExteriorDimensionsView(ExteriorDimensionsViewModel vm) : this() {
            base.DataContext = vm;
        }

        /// <summary>
        /// GetWindow returns null when the control is not hosted in a window, and in that case
        /// nothing happens.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e) {
            Window window = Window.GetWindow(this);
            if (window != null) {
                window.Close();
            }
        }
    }
}

/*
 * Code-behind for the main split dialog. It binds the view model and sets the view model's
 * OpenCustomEditorAction so that it opens the grouping editor modally over this window.
 */
using System.Windows;
using RalroLix.Modules.WallSplit.LayerSplit.ViewModels;
using RalroLix.Modules.WallSplit.LayerSplit.Views;
using RalroLix.Modules.WallSplit.LayerSplit.Models;

namespace RalroLix.Modules.WallSplit.LayerSplit.Views
{
    public partial class LayerSplitWindow : Window
    {
        public LayerSplitViewModel ViewModel { get; }

        public LayerSplitWindow(LayerSplitViewModel vm)
        {
            InitializeComponent();
            this.ViewModel = vm;
            this.DataContext = vm;

            // Assign the action so the ViewModel can open our dialog
            this.ViewModel.OpenCustomEditorAction = ShowCustomEditorDialog;
        }

        /// <summary>
        /// Edits the preview layers in a modal child window. Only on OK are the resulting groups
        /// stored on the view model and their count reported, so Cancel leaves any earlier custom
        /// groups unchanged.
        /// </summary>
        private void ShowCustomEditorDialog()
        {
            var layers = this.ViewModel.GetPreviewLayers();

            var editorVm = new LayerGroupEditorViewModel(layers);
            var editorWindow = new LayerGroupEditorWindow(editorVm)
            {
                Owner = this
            };

            bool? result = editorWindow.ShowDialog();
            if (result == true)
            {
                this.ViewModel.CustomGroups = editorVm.GetResultGroups();
                this.ViewModel.ResultText = $"Custom grouping updated. Configured {this.ViewModel.CustomGroups.Count} wall groups.";
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

    }
}

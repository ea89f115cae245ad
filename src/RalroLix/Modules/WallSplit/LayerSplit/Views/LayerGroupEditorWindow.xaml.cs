/*
 * Hosts the layer grouping editor. The given view model becomes the DataContext, and the OK and
 * Cancel buttons set DialogResult, which tells the caller of ShowDialog whether to read the edited
 * groups.
 */
using System.Windows;
using RalroLix.Modules.WallSplit.LayerSplit.ViewModels;

namespace RalroLix.Modules.WallSplit.LayerSplit.Views
{
    public partial class LayerGroupEditorWindow : Window
    {
        public LayerGroupEditorViewModel ViewModel { get; }

        public LayerGroupEditorWindow(LayerGroupEditorViewModel vm)
        {
            InitializeComponent();
            this.ViewModel = vm;
            this.DataContext = vm;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}

/*
 * Code-behind of the Smart Match palette: binds the view model, closes on its RequestClose, and
 * forwards the buttons that have no command to the view model's methods.
 */
using System.Windows;
using RalroLix.Modify.SmartMatch.ViewModels;

namespace RalroLix.Modify.SmartMatch.Views
{
    public partial class SmartMatchWindow : Window
    {
        public SmartMatchViewModel ViewModel { get; }

        public SmartMatchWindow(SmartMatchViewModel viewModel)
        {
            InitializeComponent();
            ViewModel = viewModel;
            DataContext = viewModel;
            if (ViewModel != null)
                ViewModel.RequestClose += Close;
        }

        private void PickAndMatch_Click(object sender, RoutedEventArgs e) => ViewModel?.PickAndMatch();

        private void MatchAllInView_Click(object sender, RoutedEventArgs e) => ViewModel?.MatchAllInView();

        private void ToggleAdvanced_Click(object sender, RoutedEventArgs e) => ViewModel?.ToggleAdvancedParameters();

        private void Preset_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null && sender is FrameworkElement element && element.Tag is string preset)
                ViewModel.ApplyPreset(preset);
        }
    }
}

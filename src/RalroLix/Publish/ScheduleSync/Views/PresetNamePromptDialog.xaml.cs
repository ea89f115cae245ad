/*
 * Modal prompt for a preset name that opens with the default text selected and focused once
 * loaded. Save stores the trimmed text in PresetName and closes with a true DialogResult, while
 * Cancel closes with false and leaves PresetName null.
 */
using System.Windows;
using System.Windows.Controls;

namespace RalroLix.Publish.ScheduleSync.Views
{
    public partial class PresetNamePromptDialog : Window
    {
        public string PresetName { get; private set; }

        public PresetNamePromptDialog(string defaultName = "My Custom Preset")
        {
            InitializeComponent();

            TxtPresetName.Text = defaultName;
            TxtPresetName.SelectAll();

            Loaded += (s, e) => TxtPresetName.Focus();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var name = TxtPresetName.Text?.Trim();
            // Blank or whitespace input keeps the dialog open and returns focus to the box.
            if (string.IsNullOrWhiteSpace(name))
            {
                TxtPresetName.Focus();
                return;
            }

            PresetName = name;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}

/*
 * Asks for a publish profile name, for both creating and renaming a profile. The caller gives the
 * window title, prompt, confirm button text, a suggested name and the names already in use; the
 * dialog closes with DialogResult true only for a non-blank name that no other profile has
 * (ignoring case). Keeping the suggested name unchanged is allowed, so a rename can be confirmed
 * without change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace RalroLix.Publish.Views.Dialogs
{
    public partial class ProfileNameDialog : Window
    {
        private readonly string _defaultName;
        private readonly List<string> _existingNames;

        public string ProfileName { get; private set; }

        public ProfileNameDialog(string title, string prompt, string confirmButtonText, string defaultName, IEnumerable<string> existingNames)
        {
            InitializeComponent();
            Title = title;
            TxtPrompt.Text = prompt;
            BtnConfirm.Content = confirmButtonText;
            _defaultName = defaultName ?? "";
            _existingNames = existingNames?.ToList() ?? new List<string>();
            TxtProfileName.Text = _defaultName;
            Loaded += (s, e) => { TxtProfileName.Focus(); TxtProfileName.SelectAll(); };
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            string name = (TxtProfileName.Text ?? "").Trim();
            if (name.Length == 0)
            {
                ShowError("Please enter a profile name.");
                return;
            }

            bool taken = _existingNames.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
                && !string.Equals(name, _defaultName, StringComparison.Ordinal);
            if (taken)
            {
                ShowError("A profile with this name already exists.");
                return;
            }

            ProfileName = name;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ShowError(string text)
        {
            TxtError.Text = text;
            TxtError.Visibility = Visibility.Visible;
        }
    }
}

/*
 * Asks for a publish profile name, for both creating and renaming a profile. The caller gives the
 * window title, prompt, confirm button text, a suggested name and the names already in use; the
 * dialog closes with DialogResult true only for a non-blank name that no profile has yet
 * (ignoring case).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace RalroLix.Publish.Views.Dialogs
{
    public partial class ProfileNameDialog : Window
    {
        private readonly List<string> _existingNames;

        public string ProfileName { get; private set; }

        public ProfileNameDialog(string title, string prompt, string confirmButtonText, string defaultName, IEnumerable<string> existingNames)
        {
            InitializeComponent();
            Title = title;
            TxtPrompt.Text = prompt;
            BtnConfirm.Content = confirmButtonText;
            _existingNames = existingNames?.ToList() ?? new List<string>();
            TxtProfileName.Text = defaultName ?? "";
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

            if (_existingNames.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)))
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

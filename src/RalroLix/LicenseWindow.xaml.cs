/*
 * Licence activation: the user pastes a key, which is checked by LicenseGuard.ValidateLicenseKey
 * and, when it holds for this machine, stored by LicenseGuard.SaveActivation. IsActivated tells the
 * caller whether that succeeded.
 */
using System.Windows;
using Licensing;

namespace RalroLix
{
    public partial class LicenseWindow : Window
    {
        public bool IsActivated { get; private set; }

        public LicenseWindow()
        {
            InitializeComponent();
            RalroLix.Helpers.WindowIconHelper.ApplyIcon(this);
        }

        private void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            string key = KeyBox.Text?.Trim();
            LicenseInfo info = LicenseGuard.ValidateLicenseKey(key);
            if (info.IsValid && LicenseGuard.SaveActivation(key))
            {
                IsActivated = true;
                DialogResult = true;
                return;
            }
            StatusText.Text = info.Message;
        }
    }
}

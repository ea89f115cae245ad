/*
 * Code-behind for the About window, which shows an icon, a coloured licence status badge, links
 * opened in the default browser and an update check. The constructor fills the icon and the status
 * badge once, and the buttons act only when clicked. The badge has three states, lifetime, valid
 * and fallback, and any failure while reading or checking the stored key ends in the fallback. The
 * update check runs asynchronously and reports its outcome through the button and the status text.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using Licensing;
using Resources2;

namespace RalroLix
{
    public partial class AboutWindow : System.Windows.Window
    {
        public AboutWindow()
        {
            // Must run first, because LoadIcon and RestoreLicenseStatus write to elements that
            // InitializeComponent creates from the XAML.
            InitializeComponent();
            LoadIcon();
            RestoreLicenseStatus();
        }

        // ── Icon ─────────────────────────────────────────────────────────────

        private void LoadIcon()
        {
            // Any error leaves the window without an icon rather than failing the constructor.
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // Try the primary icon resource first, then the fallback
                using var stream = asm.GetManifestResourceStream(Messages.fml())
                                ?? asm.GetManifestResourceStream(Messages.fmm());
                if (stream != null)
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    bmp.StreamSource  = stream;
                    bmp.CacheOption   = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    // OnLoad has already copied the pixels, so the using can dispose the stream
                    // after this; Freeze makes the bitmap read-only so it can be shared by two
                    // targets.
                    bmp.Freeze();

                    if (LogoImage != null)
                        LogoImage.Source = bmp;

                    // The same frozen bitmap serves both as the logo and as the window icon.
                    this.Icon = bmp;
                }
            }
            catch { /* Icon is cosmetic – never crash the About window */ }
        }

        // ── License status ────────────────────────────────────────────────────

        private void RestoreLicenseStatus()
        {
            // An empty or missing stored key goes straight to the fallback state below.
            try
            {
                string key = LicenseGuard.ReadStoredLicenseKey();
                if (!string.IsNullOrEmpty(key))
                {
                    // The null second argument is passed as written; only IsValid and IsLifetime
                    // of the result are used.
                    var validCache = LicenseGuard.ValidateLicenseKey(key, null);
                    // Lifetime is tested first, because a lifetime result also has IsValid set and
                    // would otherwise show the plain valid state.
                    if (validCache != null && validCache.IsValid && validCache.IsLifetime)
                    {
                        VersionText.Text  = Messages.fkv();
                        StatusBorder.Background = new SolidColorBrush(Color.FromRgb(0x4C, 0x9B, 0xE8));
                        VersionText.Foreground = new SolidColorBrush(Color.FromRgb(0x11, 0x11, 0x1B));
                        StatusBorder.ToolTip = Messages.fsj();
                        return;
                    }
                    if (validCache != null && validCache.IsValid)
                    {
                        VersionText.Text       = Messages.fsk();
                        StatusBorder.Background  = new SolidColorBrush(Color.FromRgb(0xA6, 0xE3, 0xA1));
                        VersionText.Foreground = new SolidColorBrush(Color.FromRgb(0x11, 0x11, 0x1B));
                        StatusBorder.ToolTip     = Messages.fsl();
                        return;
                    }
                }
            }
            catch { }

            // Reached when there is no key, when the result is null or not valid, or when any call
            // above threw.
            VersionText.Text       = Messages.fsm();
            StatusBorder.Background  = new SolidColorBrush(Color.FromRgb(0xFA, 0xB3, 0x87));
            VersionText.Foreground = new SolidColorBrush(Color.FromRgb(0x11, 0x11, 0x1B));
            StatusBorder.ToolTip     = Messages.fsn();
        }

        // ── Event handlers ────────────────────────────────────────────────────

        private void ResourcesButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute must be true for .NET to open the target through the shell,
                // since the default in modern .NET is false.
                Process.Start(new ProcessStartInfo(Messages.fso()) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(Messages.fsp() + ex.Message, Messages.fpf());
            }
        }

        private void YoutubeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(Messages.fsq()) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(Messages.fsr() + ex.Message, Messages.fss());
            }
        }

        private void GithubButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(Messages.fst()) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(Messages.fsu() + ex.Message, Messages.fss());
            }
        }

        private void TelegramButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // On any failure the second target is tried, and only a failure of that one is
                // shown to the user.
                Process.Start(new ProcessStartInfo(Messages.fsv()) { UseShellExecute = true });
            }
            catch
            {
                try
                {
                    Process.Start(new ProcessStartInfo(Messages.fsw()) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(Messages.fsx() + ex.Message, Messages.fss());
                }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// async void, as WPF event handlers are, so exceptions are caught inside the handler
        /// instead of reaching a caller.
        /// </summary>
        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (UpdateButton == null) return;

            // Disabled while the check is awaited so repeated clicks cannot start overlapping
            // checks; finally always enables it again.
            UpdateButton.IsEnabled = false;
            UpdateButton.Content = Messages.kit();
            if (StatusText != null)
                StatusText.Text = Messages.fft();

            try
            {
                // A non-null result is treated as a newer release being available, and null as
                // being up to date.
                var releaseInfo = await UpdateChecker.CheckForUpdatesAsync(true);

                if (releaseInfo != null)
                {
                    UpdateButton.Content = Messages.kiu();
                    UpdateButton.Background = new SolidColorBrush(Color.FromRgb(0x26, 0xce, 0xaf));
                    UpdateButton.Foreground = new SolidColorBrush(Color.FromRgb(0x18, 0x18, 0x25));

                    if (StatusText != null)
                    {
                        StatusText.Text = Messages.gop() + releaseInfo.LatestVersion;
                        StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0x26, 0xce, 0xaf));
                    }

                    // Show the update notification
                    UpdateChecker.ShowNotification(releaseInfo);
                }
                else
                {
                    UpdateButton.Content = Messages.kiv();
                    UpdateButton.Background = new SolidColorBrush(Color.FromRgb(0x31, 0x32, 0x44));
                    UpdateButton.Foreground = new SolidColorBrush(Color.FromRgb(0xa6, 0xe3, 0xa1));

                    if (StatusText != null)
                    {
                        StatusText.Text = Messages.kiw();
                        StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xa6, 0xe3, 0xa1));
                    }
                }
            }
            catch (Exception)
            {
                // On failure the button keeps whatever colours an earlier check gave it; only its
                // text and the status line change.
                UpdateButton.Content = Messages.kix();
                if (StatusText != null)
                {
                    StatusText.Text = Messages.kiy();
                    StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xf3, 0x8b, 0xa8));
                }
            }
            finally
            {
                UpdateButton.IsEnabled = true;
            }
        }
    }
}

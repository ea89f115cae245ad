/*
 * WPF window that shows an available update's version, release date and changelog, and lets the
 * user download and run the installer, open documentation, or postpone. The constructor stores the
 * UpdateInfo and builds the changelog rows once. UpdateBtn_Click downloads through UpdateChecker
 * and reports progress on the UI thread, then asks whether to launch the installer. The
 * _isDownloading flag, together with the disabled buttons, blocks a second download while one is
 * running. LaterBtn_Click records a reminder through UpdateChecker before closing.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Licensing;

namespace RalroLix.Update
{
    public partial class UpdateNotificationWindow : Window
    {
        private readonly UpdateInfo _updateInfo;
        /// <summary>
        /// Set at the start of a download and cleared when the user declines the install or the
        /// download fails; while set, further clicks on Update are ignored.
        /// </summary>
        private bool _isDownloading = false;

        public UpdateNotificationWindow(UpdateInfo updateInfo)
        {
            InitializeComponent();
            _updateInfo = updateInfo;
            BuildChangelog();
        }

        private void BuildChangelog()
        {
            // With no update info, the XAML defaults stay as they are and no rows are built.
            if (_updateInfo == null) return;

            versionText.Text = string.Format(Resources2.Messages.fxz(), _updateInfo.LatestVersion, Resources2.Messages.fya());

            // The release date replaces the default text only when a non-empty value is given.
            if (!string.IsNullOrEmpty(_updateInfo.ReleaseDate))
                releaseDateText.Text = _updateInfo.ReleaseDate;

            changelogPanel.Children.Clear();

            // Each changelog entry becomes one grid row with a bullet and wrapped text; a null or
            // empty changelog shows a single fallback message instead.
            if (_updateInfo.Changelog != null && _updateInfo.Changelog.Count > 0)
            {
                foreach (var item in _updateInfo.Changelog)
                {
                    // The bullet column sizes to its content and the star column takes the
                    // remaining width, so long entries wrap beside the bullet.
                    var row = new Grid { Margin = new Thickness(0, 0, 0, 7) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    var bullet = new TextBlock
                    {
                        Text = Resources2.Messages.fyb(),
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromRgb(38, 206, 175)),
                        Margin = new Thickness(0, 0, 8, 0)
                    };
                    Grid.SetColumn(bullet, 0);
                    row.Children.Add(bullet);

                    var text = new TextBlock
                    {
                        Text = item,
                        FontSize = 11.5,
                        Foreground = new SolidColorBrush(Color.FromRgb(205, 214, 244)),
                        TextWrapping = TextWrapping.Wrap,
                        LineHeight = 16
                    };
                    Grid.SetColumn(text, 1);
                    row.Children.Add(text);

                    changelogPanel.Children.Add(row);
                }
            }
            else
            {
                var noInfo = new TextBlock
                {
                    Text = Resources2.Messages.fyc(),
                    FontSize = 11.5,
                    Foreground = new SolidColorBrush(Color.FromRgb(166, 173, 200)),
                    TextWrapping = TextWrapping.Wrap
                };
                changelogPanel.Children.Add(noInfo);
            }
        }

        private async void UpdateBtn_Click(object sender, RoutedEventArgs e)
        {
            // Re-entry guard: a second click during a download returns at once.
            if (_isDownloading) return;
            _isDownloading = true;
            // The close button is disabled too, so that button cannot close the window while a
            // download is running.
            updateButton.IsEnabled = false;
            closeButton.IsEnabled = false;
            progressPanel.Visibility = Visibility.Visible;

            try
            {
                progressText.Text = Resources2.Messages.kjb();

                // The progress callback touches WPF controls only through Dispatcher.Invoke,
                // because those controls may be used only on their owning UI thread.
                string filePath = await UpdateChecker.DownloadInstallerAsync(_updateInfo, (pct, bytesReceived, bytesTotal) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        progressBar.Value = pct;
                        // When the total size is unknown (zero or less), only the percentage is
                        // shown.
                        if (bytesTotal > 0)
                        {
                            // Dividing by 1048576 converts bytes to mebibytes: 5242880 bytes
                            // received shows as 5.0.
                            double mbReceived = bytesReceived / 1048576.0;
                            double mbTotal = bytesTotal / 1048576.0;
                            progressText.Text = string.Format(Resources2.Messages.kiz(), pct, mbReceived, mbTotal);
                        }
                        else
                        {
                            progressText.Text = string.Format(Resources2.Messages.kja(), pct);
                        }
                    });
                });

                progressText.Text = Resources2.Messages.kjc();

                var result = MessageBox.Show(
                    Resources2.Messages.kjd(),
                    Resources2.Messages.kje(),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information
                );

                if (result == MessageBoxResult.Yes)
                {
                    // UseShellExecute lets the operating system open the downloaded file with its
                    // associated handler, and then the window closes.
                    Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
                    Close();
                }
                else
                {
                    // Declining restores the buttons and clears the flag, so a later click
                    // downloads again.
                    updateButton.IsEnabled = true;
                    closeButton.IsEnabled = true;
                    _isDownloading = false;
                }
            }
            catch (Exception ex)
            {
                // A failure during either the download or the launch shows the message, then
                // restores the buttons and flag and hides the progress panel.
                MessageBox.Show(
                    Resources2.Messages.kjf() + ex.Message + Resources2.Messages.kjg(),
                    Resources2.Messages.kjh(),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                updateButton.IsEnabled = true;
                closeButton.IsEnabled = true;
                _isDownloading = false;
                progressPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void DocBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The documentation URL is used only if it is an absolute http or https address;
                // otherwise a fallback address from resources is opened.
                string url = IsWebUrl(_updateInfo?.DocumentationUrl)
                    ? _updateInfo.DocumentationUrl
                    : Resources2.Messages.fso();
                // If launching fails, the empty catch leaves the window open and does nothing
                // else.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }

        private static bool IsWebUrl(string value)
        {
            return !string.IsNullOrEmpty(value)
                && Uri.TryCreate(value, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
        }

        private void LaterBtn_Click(object sender, RoutedEventArgs e)
        {
            // The reminder is stored only when update info exists; the window closes in every
            // case.
            if (_updateInfo != null)
                UpdateChecker.StoreVersionReminder(_updateInfo.LatestVersion, 5);

            Close();
        }
    }
}

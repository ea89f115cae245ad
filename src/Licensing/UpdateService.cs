/*
 * Fetches a JSON version manifest, decides whether it names a newer release than the running one,
 * and lets the user download the installer it points to. Initialize starts a single delayed
 * background check through CheckForUpdatesAsync; when that finds a newer release, it stores it in
 * CachedUpdate and opens the notification window on the UI dispatcher. Calls share state through
 * per-user registry values under one subkey. A last-checked timestamp rate-limits background
 * checks, and a suppressed-until timestamp is written by StoreVersionReminder.
 * DownloadInstallerAsync takes an UpdateInfo from a check, saves the setup file to a temp folder
 * and verifies it against the manifest's SHA-256 when one is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Resources2;
using RalroLix.Update;

namespace Licensing
{
    /// <summary>
    /// Shape of the version manifest. JsonProperty maps the camelCase JSON keys onto these
    /// properties, and keys absent from the JSON leave the property defaults.
    /// </summary>
    public class UpdateInfo
    {
        [JsonProperty("latestVersion")]
        public string LatestVersion { get; set; }

        [JsonProperty("releaseDate")]
        public string ReleaseDate { get; set; }

        [JsonProperty("minimumRevitVersion")]
        public int MinimumRevitVersion { get; set; }

        [JsonProperty("maximumRevitVersion")]
        public int MaximumRevitVersion { get; set; }

        [JsonProperty("downloadUrl")]
        public string DownloadUrl { get; set; }

        [JsonProperty("setupFileSizeMb")]
        public double SetupFileSizeMb { get; set; }

        [JsonProperty("sha256")]
        public string Sha256 { get; set; }

        [JsonProperty("mandatory")]
        public bool Mandatory { get; set; }

        /// <summary>
        /// Starts as an empty list, so a manifest that omits the key still yields a usable
        /// changelog.
        /// </summary>
        [JsonProperty("changelog")]
        public List<string> Changelog { get; set; } = new List<string>();

        [JsonProperty("supportEmail")]
        public string SupportEmail { get; set; }

        [JsonProperty("documentationUrl")]
        public string DocumentationUrl { get; set; }
    }

    /// <summary>
    /// Checks a version manifest for newer releases and downloads the installer.
    /// </summary>
    public static class UpdateChecker
    {
        public const string DefaultVersion = "1.0.0";
        public const string VersionFeedUrl = "https://updates.example/api/version.json";
        private const string UpdatesRegistryPath = "SOFTWARE\\RalroLix\\Updates";

        /// <summary>
        /// Makes repeated Initialize calls start only one background check. It is a plain static
        /// flag with no locking.
        /// </summary>
        private static bool _startupCheckInitiated;

        /// <summary>
        /// Holds the most recent newer-version manifest found. It is set by both the background
        /// check and CheckForUpdatesAsync and stays null until a newer release is seen.
        /// </summary>
        public static UpdateInfo CachedUpdate { get; private set; }

        /// <summary>
        /// Runs the check in the background after a delay once the application starts up.
        /// </summary>
        public static void Initialize(Autodesk.Revit.UI.UIControlledApplication application)
        {
            if (_startupCheckInitiated) return;
            _startupCheckInitiated = true;

            Task.Run(async () =>
            {
                try
                {
                    // The check waits 12 seconds after startup before making any network request.
                    await Task.Delay(12000);
                    var update = await CheckForUpdatesAsync();
                    if (update != null)
                    {
                        CachedUpdate = update;
                        // Prompt Notification window
                        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                        {
                            // WPF windows must be created on the UI thread, so the window is built
                            // inside Dispatcher.Invoke. With no current application or dispatcher,
                            // nothing is shown.
                            ShowNotification(update);
                        });
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Downloads the version manifest and returns it when it describes a newer version.
        /// Honours the reminder suppression and the check interval unless forced.
        /// </summary>
        public static async Task<UpdateInfo> CheckForUpdatesAsync(bool ignoreRateLimits = false)
        {
            try
            {
                // Suppress if dismissed
                if (!ignoreRateLimits)
                {
                    // Unforced checks return null before any request while a reminder suppression
                    // is active or a check happened within the last 20 hours. A forced check skips
                    // both tests.
                    if (IsUpdateSuppressed()) return null;
                    if (IsRecentlyChecked(TimeSpan.FromHours(20))) return null;
                }

                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.UserAgent] = Messages.UserAgent();
                    string responseText = await client.DownloadStringTaskAsync(new Uri(Messages.VersionFeedUrl()));

                    // An empty response returns null without recording a check, so the next
                    // background run tries again.
                    if (string.IsNullOrWhiteSpace(responseText)) return null;

                    var template = JsonConvert.DeserializeObject<UpdateInfo>(responseText);
                    if (template == null || string.IsNullOrWhiteSpace(template.LatestVersion))
                        return null;

                    // The check time is recorded only once a manifest with a version has parsed,
                    // and it is recorded whether or not that version is newer. A failed download
                    // therefore does not start the 20-hour window.
                    SaveLastCheckedDate();

                    if (IsNewerVersion(template.LatestVersion, Messages.CurrentVersion()))
                    {
                        CachedUpdate = template;
                        return template;
                    }
                }
            }
            catch (Exception ex)
            {
                // Forced checks pass network and parse errors to the caller. Background checks
                // swallow them and fall through to null.
                if (ignoreRateLimits) throw ex;
                // silenced on background to prevent offline revit warnings
            }

            return null;
        }

        /// <summary>
        /// Compares versions numerically, for example "v1.10.0" against "1.9.2" gives 1.10.0 &gt;
        /// 1.9.2, which is true. If either string fails to parse, as "1.2.0-beta" does in
        /// int.Parse, the method falls back to a case-insensitive ordinal string comparison. Under
        /// that fallback, "1.10.0" against "1.9.2" compares '1' with '9' and returns false.
        /// </summary>
        public static bool IsNewerVersion(string repoVersion, string currentVersion)
        {
            try
            {
                Version repo = ParseVersion(repoVersion);
                Version current = ParseVersion(currentVersion);
                return repo > current;
            }
            catch
            {
                return string.Compare(repoVersion, currentVersion, StringComparison.OrdinalIgnoreCase) > 0;
            }
        }

        private static Version ParseVersion(string versionStr)
        {
            if (string.IsNullOrWhiteSpace(versionStr)) return new Version(1, 0, 0);

            versionStr = versionStr.Trim().TrimStart('v', 'V');
            var parts = versionStr.Split('.');

            if (parts.Length == 1) return new Version(int.Parse(parts[0]), 0, 0);
            if (parts.Length == 2) return new Version(int.Parse(parts[0]), int.Parse(parts[1]), 0);

            return new Version(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
        }

        /// <summary>
        /// Displays the update notification window.
        /// </summary>
        public static void ShowNotification(UpdateInfo update)
        {
            try
            {
                // Show opens the window without blocking, and Activate brings it to the front. Any
                // failure while building or showing it is swallowed.
                var notificationWindow = new UpdateNotificationWindow(update);
                notificationWindow.Show();
                notificationWindow.Activate();
            }
            catch { }
        }

        /// <summary>
        /// Writes the dismissed version and a UTC time daysSuppressed days ahead, five days by
        /// default. IsUpdateSuppressed reads only the time, so background checks pause for every
        /// version until then, not just this one.
        /// </summary>
        public static void StoreVersionReminder(string latestVersion, int daysSuppressed = 5)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Messages.UpdatesSubKey()))
                {
                    key?.SetValue(Messages.SuppressedVersionValue(), latestVersion);
                    key?.SetValue(Messages.PopupSuppressedUntilValue(), DateTime.UtcNow.AddDays(daysSuppressed).ToString(Messages.DateFormat()));
                }
            }
            catch { }
        }

        /// <summary>
        /// A missing subkey, a missing value or unparsable text all count as not suppressed. A
        /// suppression ends once UtcNow reaches the stored time.
        /// </summary>
        private static bool IsUpdateSuppressed()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Messages.UpdatesSubKey()))
                {
                    if (key == null) return false;
                    string suppressedUntilStr = key.GetValue(Messages.PopupSuppressedUntilValue()) as string;
                    if (DateTime.TryParse(suppressedUntilStr, null, DateTimeStyles.RoundtripKind, out var suppressedUntil))
                    {
                        return DateTime.UtcNow < suppressedUntil;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// With a last check 19 hours ago and a 20-hour window, this returns true and the
        /// background check is skipped. At 21 hours it returns false.
        /// </summary>
        private static bool IsRecentlyChecked(TimeSpan window)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Messages.UpdatesSubKey()))
                {
                    if (key == null) return false;
                    string lastStr = key.GetValue(Messages.LastCheckedDateValue()) as string;
                    if (DateTime.TryParse(lastStr, null, DateTimeStyles.RoundtripKind, out var lastChecked))
                    {
                        return (DateTime.UtcNow - lastChecked) < window;
                    }
                }
            }
            catch { }
            return false;
        }

        private static void SaveLastCheckedDate()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Messages.UpdatesSubKey()))
                {
                    key?.SetValue(Messages.LastCheckedDateValue(), DateTime.UtcNow.ToString(Messages.DateFormat()));
                }
            }
            catch { }
        }

        /// <summary>
        /// Downloads the installer into a temporary folder, reporting progress.
        /// </summary>
        public static async Task<string> DownloadInstallerAsync(UpdateInfo update, Action<int, long, long> progressCallback)
        {
            string setupUrl = update.DownloadUrl;
            // A URL that starts with neither download prefix is treated as a relative path. Its
            // leading slashes are trimmed and it is appended to the HTTPS base, so
            // "/files/setup.exe" becomes the base plus "files/setup.exe".
            if (!setupUrl.StartsWith(Messages.DownloadDomain(), StringComparison.OrdinalIgnoreCase) &&
                !setupUrl.StartsWith(Messages.DownloadDomainWww(), StringComparison.OrdinalIgnoreCase))
            {
                setupUrl = Messages.DownloadDomainHttps() + setupUrl.TrimStart('/');
            }

            string tempInstallDir = Path.Combine(Path.GetTempPath(), Messages.TempFolderName());
            if (!Directory.Exists(tempInstallDir))
            {
                Directory.CreateDirectory(tempInstallDir);
            }

            string setupPath = Path.Combine(tempInstallDir, Messages.SetupFileName());
            // Any earlier installer is removed first. If the delete fails, the error is ignored
            // and the download then overwrites the file or fails itself.
            if (File.Exists(setupPath))
            {
                try { File.Delete(setupPath); } catch { }
            }

            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.UserAgent] = Messages.DownloadUserAgent();

                // WebClient raises this event during the download. The callback receives the
                // percentage, the bytes received and the total, and may be null.
                client.DownloadProgressChanged += (s, e) =>
                {
                    progressCallback?.Invoke(e.ProgressPercentage, e.BytesReceived, e.TotalBytesToReceive);
                };

                await client.DownloadFileTaskAsync(new Uri(setupUrl), setupPath);
            }

            // The file is verified only when the manifest supplies a hash, and a blank hash skips
            // the check. On a mismatch the file is deleted and InvalidDataException reaches the
            // caller.
            if (!string.IsNullOrWhiteSpace(update.Sha256) && !MatchesSha256(setupPath, update.Sha256))
            {
                try { File.Delete(setupPath); } catch { }
                throw new InvalidDataException("The downloaded installer does not match the expected SHA-256 checksum.");
            }

            return setupPath;
        }

        /// <summary>
        /// Hashes the whole file, which Convert.ToHexString renders as uppercase hex. That is
        /// compared case-insensitively with the trimmed expected value, so "ab12" and "AB12 " match
        /// the same digest.
        /// </summary>
        private static bool MatchesSha256(string path, string expectedHex)
        {
            using (var stream = File.OpenRead(path))
            {
                string actualHex = Convert.ToHexString(SHA256.HashData(stream));
                return string.Equals(actualHex, expectedHex.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}

/*
 * The Schedule Sync format options kept between sessions (alignment, zebra rows, column fit, bold
 * headers, gridlines and the chosen preset), stored as JSON under the roaming application data
 * folder. A missing or unreadable file gives the defaults.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace RalroLix.Publish.ScheduleSync.Models
{
    public class ScheduleExportSettings
    {
        /// <summary>Where the settings are stored.</summary>
        internal static string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalroLix", "SheetsSync_Settings.json");

        public ExcelTableAlignment TableAlignment { get; set; } = ExcelTableAlignment.Center;
        public bool ZebraStriping { get; set; } = true;
        public bool AutoFitColumns { get; set; } = true;
        public bool BoldHeaders { get; set; } = true;
        public bool ShowHorizontalGridlines { get; set; } = true;
        public bool ShowVerticalGridlines { get; set; } = true;
        public string SelectedPresetName { get; set; } = "RalroLix Teal";

        public static ScheduleExportSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                    return JsonConvert.DeserializeObject<ScheduleExportSettings>(File.ReadAllText(SettingsPath)) ?? new ScheduleExportSettings();
            }
            catch { }
            return new ScheduleExportSettings();
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(SettingsPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}

/*
 * Colour presets for the exported workbook (title, header, group header, subtotal, grand total,
 * zebra rows and borders, as "#RRGGBB"). The built-in presets are fixed here; presets the user
 * saves are kept in a JSON file under the roaming application data folder. GetDefaultPresets lists
 * the built-ins, then the saved presets, then one editable "Custom" preset (IsCustom) whose colours
 * the pickers change without saving.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace RalroLix.Publish.ScheduleSync.Models
{
    public enum ExcelTableAlignment
    {
        Auto,
        Left,
        Center,
        Right
    }

    public class ExcelStylingPreset : INotifyPropertyChanged
    {
        /// <summary>Where user presets are stored.</summary>
        internal static string UserPresetsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalroLix", "SheetsSync_Presets.json");

        private const string CustomPresetName = "Custom";

        private string _name;
        private bool _isCustom;
        private string _titleBgHex, _titleTextHex, _headerBgHex, _headerTextHex;
        private string _groupHeaderBgHex, _groupHeaderTextHex, _subtotalBgHex, _subtotalTextHex;
        private string _grandTotalBgHex, _grandTotalTextHex, _zebraBgHex, _borderHex;

        public string Name { get => _name; set => Set(ref _name, value); }
        public bool IsCustom { get => _isCustom; set => Set(ref _isCustom, value); }
        public string TitleBgHex { get => _titleBgHex; set => Set(ref _titleBgHex, value); }
        public string TitleTextHex { get => _titleTextHex; set => Set(ref _titleTextHex, value); }
        public string HeaderBgHex { get => _headerBgHex; set => Set(ref _headerBgHex, value); }
        public string HeaderTextHex { get => _headerTextHex; set => Set(ref _headerTextHex, value); }
        public string GroupHeaderBgHex { get => _groupHeaderBgHex; set => Set(ref _groupHeaderBgHex, value); }
        public string GroupHeaderTextHex { get => _groupHeaderTextHex; set => Set(ref _groupHeaderTextHex, value); }
        public string SubtotalBgHex { get => _subtotalBgHex; set => Set(ref _subtotalBgHex, value); }
        public string SubtotalTextHex { get => _subtotalTextHex; set => Set(ref _subtotalTextHex, value); }
        public string GrandTotalBgHex { get => _grandTotalBgHex; set => Set(ref _grandTotalBgHex, value); }
        public string GrandTotalTextHex { get => _grandTotalTextHex; set => Set(ref _grandTotalTextHex, value); }
        public string ZebraBgHex { get => _zebraBgHex; set => Set(ref _zebraBgHex, value); }
        public string BorderHex { get => _borderHex; set => Set(ref _borderHex, value); }

        private static List<ExcelStylingPreset> BuiltInPresets() => new List<ExcelStylingPreset>
        {
            Make("RalroLix Teal", "#0F4C5C", "#FFFFFF", "#127C8A", "#FFFFFF", "#D7EEF0", "#0F4C5C", "#E8F4F5", "#0F4C5C", "#0F4C5C", "#FFFFFF", "#F3F9FA", "#9CC9CF"),
        };

        private static ExcelStylingPreset Make(string name, string titleBg, string titleText, string headerBg, string headerText,
            string groupBg, string groupText, string subtotalBg, string subtotalText, string grandBg, string grandText, string zebra, string border) =>
            new ExcelStylingPreset
            {
                Name = name, TitleBgHex = titleBg, TitleTextHex = titleText, HeaderBgHex = headerBg, HeaderTextHex = headerText,
                GroupHeaderBgHex = groupBg, GroupHeaderTextHex = groupText, SubtotalBgHex = subtotalBg, SubtotalTextHex = subtotalText,
                GrandTotalBgHex = grandBg, GrandTotalTextHex = grandText, ZebraBgHex = zebra, BorderHex = border
            };

        /// <summary>Built-ins, then the user's saved presets, then the editable Custom preset.</summary>
        public static IEnumerable<ExcelStylingPreset> GetDefaultPresets()
        {
            var list = BuiltInPresets();
            list.AddRange(LoadUserPresets());
            var custom = Make(CustomPresetName, "#0F4C5C", "#FFFFFF", "#127C8A", "#FFFFFF", "#D7EEF0", "#0F4C5C", "#E8F4F5", "#0F4C5C", "#0F4C5C", "#FFFFFF", "#F3F9FA", "#9CC9CF");
            custom.IsCustom = true;
            list.Add(custom);
            return list;
        }

        /// <summary>True for the built-in names and the Custom preset's name, ignoring case.</summary>
        public static bool IsBuiltInName(string name) =>
            !string.IsNullOrWhiteSpace(name)
            && (name.Trim().Equals(CustomPresetName, StringComparison.OrdinalIgnoreCase)
                || BuiltInPresets().Any(p => p.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)));

        /// <summary>Stores the user presets of the list (built-ins and the Custom preset are left out).</summary>
        public static void SaveUserPresets(List<ExcelStylingPreset> presets)
        {
            var user = (presets ?? new List<ExcelStylingPreset>()).Where(p => p != null && !p.IsCustom && !IsBuiltInName(p.Name)).ToList();
            string dir = Path.GetDirectoryName(UserPresetsPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(UserPresetsPath, JsonConvert.SerializeObject(user, Formatting.Indented));
        }

        private static List<ExcelStylingPreset> LoadUserPresets()
        {
            try
            {
                if (File.Exists(UserPresetsPath))
                {
                    var saved = JsonConvert.DeserializeObject<List<ExcelStylingPreset>>(File.ReadAllText(UserPresetsPath));
                    if (saved != null)
                        return saved.Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name) && !IsBuiltInName(p.Name))
                            .Select(p => { p.IsCustom = false; return p; }).ToList();
                }
            }
            catch { }
            return new List<ExcelStylingPreset>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string prop = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }
    }
}

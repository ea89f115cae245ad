/*
 * A saved publish setup: which formats to export, their settings, the naming rule and the output
 * folder. ProfileStorage keeps the list as JSON; the wizard loads one into its state and saves its
 * state back into one. Also the export format flags and the kinds of request the wizard sends to
 * ExportEventHandler.
 */
using System;

namespace RalroLix.Publish.Models
{
    [Flags]
    public enum ExportFormatType
    {
        None = 0,
        PDF = 1,
        DWG = 2,
        DGN = 4,
        DWF = 8,
        NWC = 16,
        IFC = 32,
        IMG = 64,
        XML = 128
    }

    /// <summary>
    /// The request ExportEventHandler runs next. The wizard and the handler name two of them
    /// differently; each pair is one member.
    /// </summary>
    public enum ExportActionKind
    {
        None = 0,
        LoadData = 1,
        SaveSet = 2,
        SaveViewSheetSet = SaveSet,
        ExportFiles = 3,
        Publish = ExportFiles
    }

    public class PublishProfile
    {
        public string ProfileName { get; set; } = "";

        public ExportFormatType SelectedFormats { get; set; } = ExportFormatType.PDF;

        public ExportFormatSettings FormatSettings { get; set; } = new ExportFormatSettings();

        public NamingRuleConfig NamingRule { get; set; } = NamingRuleConfig.CreateDefault();

        public string OutputDirectory { get; set; } = "";

        /// <summary>
        /// The profile ProfileStorage keeps first in the list: PDF with default settings.
        /// </summary>
        public static PublishProfile CreateDefault()
        {
            return new PublishProfile
            {
                ProfileName = "Custom Profile",
                SelectedFormats = ExportFormatType.PDF,
                FormatSettings = new ExportFormatSettings(),
                NamingRule = NamingRuleConfig.CreateDefault()
            };
        }

        public override string ToString() => ProfileName;
    }
}

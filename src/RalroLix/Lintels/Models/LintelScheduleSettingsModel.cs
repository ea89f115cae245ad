/*
 * Settings of a lintel schedule run, built by LintelsSchedulesViewModel.BuildSettings and read by
 * LintelInstanceCollector, LintelScheduleFactory and ScheduleFieldPopulator.
 */
using System.Collections.Generic;

namespace RalroLix.Lintels.Models
{
    public enum LintelScheduleScope
    {
        CurrentSelection,
        CurrentView,
        EntireProject
    }

    /// <summary>
    /// The view model sets CreateNew/UpdateExisting and LintelsCreator tests
    /// CreateNewSchedule/UpdateExistingSchedule: each pair names one member.
    /// </summary>
    public enum LintelScheduleMode
    {
        CreateNew,
        CreateNewSchedule = CreateNew,
        UpdateExisting,
        UpdateExistingSchedule = UpdateExisting
    }

    public enum LintelSortOrder
    {
        Ascending,
        Descending
    }

    /// <summary>A schedule column: its label, the parameter it shows and its heading.</summary>
    public class ScheduleFieldItem
    {
        public ScheduleFieldItem(string name, string parameterName, string displayHeader, bool isRevitField = true)
        {
            Name = name;
            ParameterName = parameterName;
            DisplayHeader = displayHeader;
            IsRevitField = isRevitField;
        }

        public string Name { get; set; }
        public string ParameterName { get; set; }
        public string DisplayHeader { get; set; }
        /// <summary>False for the tool's own fields (host wall, opening width...), true for Revit's.</summary>
        public bool IsRevitField { get; set; }
        public override string ToString() => Name;
    }

    public class LintelScheduleSettingsModel
    {
        public LintelScheduleScope Scope { get; set; } = LintelScheduleScope.EntireProject;
        public LintelScheduleMode Mode { get; set; } = LintelScheduleMode.CreateNew;
        public string NewScheduleName { get; set; } = string.Empty;
        public string SelectedExistingSchedule { get; set; } = string.Empty;
        public List<ScheduleFieldItem> SelectedFields { get; set; } = new List<ScheduleFieldItem>();
        public string SortByField { get; set; } = string.Empty;
        public LintelSortOrder SortByOrder { get; set; } = LintelSortOrder.Ascending;
        public string ThenByField { get; set; } = string.Empty;
        public LintelSortOrder ThenByOrder { get; set; } = LintelSortOrder.Ascending;
        public bool GroupIdenticalLintels { get; set; }
        public bool ItemizeEveryInstance { get; set; } = true;
        public bool OnlyRalroLixLintels { get; set; }
        public bool IgnoreDeletedHosts { get; set; }
        public bool CurrentPhaseOnly { get; set; }
        public bool CurrentViewOnly { get; set; }
        public bool AutoColumnWidth { get; set; }
        public bool ShowTotals { get; set; }
        public bool GrandTotals { get; set; }
        public bool FreezeHeader { get; set; }
        public bool OpenScheduleAfterCreation { get; set; }
    }

    public class LintelScheduleAnalysisResult
    {
        public int TotalLintelsCount { get; set; }
        public int ExistingSchedulesCount { get; set; }
        public int EstimatedRows { get; set; }
        public List<string> Warnings { get; } = new List<string>();
    }

    public class LintelScheduleExecutionResult
    {
        public bool Success { get; set; }
        public string ScheduleName { get; set; } = string.Empty;
        public int LintelsFound { get; set; }
        public int FieldsAdded { get; set; }
        public int RowsAdded { get; set; }
        public int RowsUpdated { get; set; }
        public long ExecutionTimeMs { get; set; }
        public List<string> Errors { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        public List<string> LogMessages { get; } = new List<string>();
    }
}

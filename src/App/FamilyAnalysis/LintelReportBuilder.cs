/*
 * Formats a LintelCreationResult and optional settings into a plain-text report, with every label
 * taken from the localized Messages strings. The report has a framed header, an echo of the
 * settings, the totals, one line per opening, and then the log, warning and error sections.
 * Sections with no data are left out. The method only reads its inputs and returns a string.
 */
using System.Text;
using Autodesk.Revit.DB;
using Licensing;
using Resources2;
using RalroLix.Lintels.Models;

namespace App.FamilyAnalysis
{
    /// <summary>
    /// Utility for building and formatting execution summaries for the Lintel Tool.
    /// </summary>
    public static class LintelReportBuilder
    {
        /// <summary>
        /// Sestaví diagnostický textový přehled o výsledcích běhu nástroje pro nadrazí.
        /// </summary>
        public static string BuildReport(LintelCreationResult result, LintelSettingsModel? settings)
        {
            // A null result gives a single message with no frame.
            if (result == null)
                return Messages.LintelNoResult();

            StringBuilder sb = new StringBuilder();

            sb.AppendLine(Messages.LintelDivider());
            sb.AppendLine(Messages.LintelHeader());
            sb.AppendLine(Messages.LintelDivider());

            // The settings echo appears only when settings are given. Bearing length and offset
            // are printed with the settings' own unit symbol.
            if (settings != null)
            {
                sb.AppendLine(Messages.LintelScopeHeader() + settings.Scope);
                sb.AppendLine(Messages.LintelBeamTypeHeader() + settings.SelectedBeamType);
                sb.AppendLine(Messages.LintelPlacementHeader() + settings.Placement);
                sb.AppendLine(Messages.LintelBearingHeader() + settings.BearingLengthMm + Messages.Space() + settings.UnitSymbol);
                sb.AppendLine(Messages.LintelOffsetHeader() + settings.VerticalOffsetMm + Messages.Space() + settings.UnitSymbol);
                sb.AppendLine(Messages.DoubleSeparator());
            }

            int errorsCount = result.Errors != null ? result.Errors.Count : 0;
            int warningsCount = result.Warnings != null ? result.Warnings.Count : 0;

            sb.AppendLine(Messages.LintelStatsHeader());
            sb.AppendLine($"{Messages.LintelOpeningsFoundLabel()}{result.TotalOpeningsFound}");
            sb.AppendLine($"{Messages.LintelLintelsCreatedLabel()}{result.TotalLintelsCreated}");
            sb.AppendLine($"{Messages.LintelSkippedExistingLabel()}{result.TotalSkippedExisting}");
            sb.AppendLine($"{Messages.LintelSkippedInvalidLabel()}{result.TotalSkippedInvalid}");
            // The printed warning total counts errors plus warnings: 2 errors and 3 warnings show
            // 5.
            sb.AppendLine($"{Messages.LintelWarningsCountLabel()}{errorsCount + warningsCount}");
            sb.AppendLine($"{Messages.LintelExecutionTimeLabel()}{result.ExecutionTimeMs}{Messages.MillisecondsSuffix()}");
            sb.AppendLine(Messages.DoubleSeparator());

            // Item lengths use millimetres when no settings are given.
            string unitSymbol = settings != null ? settings.UnitSymbol : Messages.UnitMillimeters();

            if (result.ItemResults != null && result.ItemResults.Count > 0)
            {
                sb.AppendLine(Messages.LintelResultsByLocation());
                foreach (var item in result.ItemResults)
                {
                    if (item == null)
                        continue;

                    // The opening id is printed as its long integer value, or as the not-available
                    // text when missing.
                    string openingIdStr = item.OpeningId != null ? ElementIdConverter.ToLong(item.OpeningId).ToString() : Messages.NotAvailable();

                    // Success is checked first, then skipped-existing, then skipped-invalid. An
                    // item with none of these flags prints no line.
                    if (item.Success)
                    {
                        string createdLintelIdStr = item.CreatedLintelId != null 
                            ? $"{Messages.ElementIdPrefix()}{ElementIdConverter.ToLong(item.CreatedLintelId)}" 
                            : Messages.LintelIdNotAvailable();
                        // The total length is written with the whole-number format and the unit
                        // symbol.
                        sb.AppendLine($"{Messages.LintelCreatedPrefix()}{openingIdStr}{Messages.NameSeparator()}{item.OpeningName}{Messages.LintelSeparator()}{createdLintelIdStr}{Messages.TotalLengthSeparator()}{item.TotalLengthMm.ToString(Messages.WholeNumberFormat())}{Messages.Space()}{unitSymbol}{Messages.LineEnd()}");
                    }
                    else if (item.SkippedExisting)
                    {
                        sb.AppendLine($"{Messages.LintelSkippedPrefix()}{openingIdStr}{Messages.NameSeparator()}{item.OpeningName}{Messages.LintelSkippedExistingSuffix()}");
                    }
                    else if (item.SkippedInvalid)
                    {
                        sb.AppendLine($"{Messages.LintelInvalidPrefix()}{openingIdStr}{Messages.NameSeparator()}{item.OpeningName}{Messages.LintelInvalidSeparator()}{item.Message}{Messages.LineEnd()}");
                    }
                }
                sb.AppendLine(Messages.DoubleSeparator());
            }

            // Log, warning and error sections each print only when their list has entries.
            if (result.LogMessages != null && result.LogMessages.Count > 0)
            {
                sb.AppendLine(Messages.LintelLogHeader());
                foreach (string log in result.LogMessages)
                {
                    sb.AppendLine($"{Messages.LogItemPrefix()}{log}");
                }
                sb.AppendLine(Messages.DoubleSeparator());
            }

            if (result.Warnings != null && result.Warnings.Count > 0)
            {
                sb.AppendLine(Messages.LintelWarningHeader());
                foreach (string warning in result.Warnings)
                {
                    sb.AppendLine($"{Messages.ListItemPrefix()}{warning}");
                }
                sb.AppendLine(Messages.DoubleSeparator());
            }

            if (result.Errors != null && result.Errors.Count > 0)
            {
                sb.AppendLine(Messages.LintelErrorHeader());
                foreach (string error in result.Errors)
                {
                    sb.AppendLine($"{Messages.ListItemPrefix()}{error}");
                }
                sb.AppendLine(Messages.DoubleSeparator());
            }

            // The closing divider matches the opening one.
            sb.AppendLine(Messages.LintelDivider());

            return sb.ToString();
        }
    }
}

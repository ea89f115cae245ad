/*
 * Holds the result of one collection pass: sheets and views as SheetViewItem, sheet set names with
 * the view ids each holds, sorted sheet parameter names and project details. Set lookups in the
 * map ignore case.
 */
using System;
using System.Collections.Generic;
using RalroLix.Publish.Models;

namespace ScheduleExport
{
    public class SheetViewCatalog
    {
        public List<SheetViewItem> Sheets { get; set; } = new List<SheetViewItem>();

        public List<SheetViewItem> Views { get; set; } = new List<SheetViewItem>();

        public List<string> ViewSheetSetNames { get; set; } = new List<string>();

        public Dictionary<string, List<int>> ViewSheetSetMap { get; set; } = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);

        public List<string> AvailableParameters { get; set; } = new List<string>();

        public string ProjectName { get; set; } = string.Empty;

        public string ProjectNumber { get; set; } = string.Empty;
    }
}

/*
 * Finds the project's schedules by name for the lintel schedule tool, and empties an existing
 * schedule's fields, sorting and filters before ScheduleFieldPopulator fills it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace App.FamilyAnalysis
{
    public static class ScheduleLookup
    {
        /// <summary>Names of the project's schedules (templates left out), sorted.</summary>
        public static List<string> GetAvailableSchedules(Document doc)
        {
            if (doc == null) return new List<string>();
            return Schedules(doc).Select(s => s.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static ViewSchedule GetScheduleByName(Document doc, string name)
        {
            if (doc == null || string.IsNullOrWhiteSpace(name)) return null;
            return Schedules(doc).FirstOrDefault(s => string.Equals(s.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Removes the fields (with their sorting and filters) so they can be added again.</summary>
        public static void PrepareExistingScheduleForSafeEditing(ViewSchedule schedule)
        {
            ScheduleDefinition definition = schedule?.Definition;
            if (definition == null) return;
            definition.ClearSortGroupFields();
            definition.ClearFilters();
            definition.ClearFields();
        }

        private static IEnumerable<ViewSchedule> Schedules(Document doc) =>
            new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(s => !s.IsTemplate);
    }
}

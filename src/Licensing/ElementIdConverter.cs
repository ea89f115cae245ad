/*
 * Conversions between ElementId and its numeric value, under every name the add-in calls them by.
 * Revit 2024+ keeps the value as a long (ElementId.Value); the int forms narrow it.
 */
using Autodesk.Revit.DB;

namespace Licensing
{
    public static class ElementIdConverter
    {
        public static long AsLong(this ElementId id) => id.Value;
        public static long ToLong(this ElementId id) => id.Value;
        public static long LongValue(this ElementId id) => id.Value;
        public static long ElementIdToLong(this ElementId id) => id.Value;
        public static long ToInt64(this ElementId id) => id.Value;
        public static long GetIdValue(this ElementId id) => id.Value;
        public static long GetValue(this ElementId id) => id.Value;
        public static long GetCategoryIdValue(this ElementId id) => id.Value;
        public static long GetElementIdValue(this ElementId id) => id.Value;
        public static int GetIntegerValue(this ElementId id) => (int)id.Value;
        public static int ToInt(this ElementId id) => (int)id.Value;
        public static int FromElementId(this ElementId id) => (int)id.Value;
        public static string Format(this ElementId id) => id.Value.ToString();
        public static ElementId Create(long value) => new ElementId(value);
    }
}

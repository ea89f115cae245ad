/*
 * Hands out spreadsheet style indexes. LookupStyleId resolves a style key either to a fixed index
 * or to one numbered on first sight, and records every index it returns in UsedStyleIndexes.
 * MapStyleIndex only reads indexes already recorded in StyleIndexByKey and falls back to base
 * styles. Numbers given out stay with the instance, so within one registry a key always maps to
 * the same index.
 */
using System;
using System.Collections.Generic;
using Resources2;

namespace ScheduleExport
{
    /// <summary>
    /// Maps cell style keys and number-format combinations to xf indexes;
    /// unknown style keys get indexes allocated lazily.
    /// </summary>
    internal class StyleIndexRegistry
    {
        // Base style indices that are always present
        public const int StyleCode0 = 0;
        public const int StyleCode1 = 1;
        public const int StyleCode2 = 2;
        public const int StyleCode3 = 3; // numeric right-align

        public const int StyleCode4 = 4;
        public const int StyleCode5 = 5;
        public const int StyleCode6 = 6;
        public const int StyleCode7 = 7;

        // Dictionary: style key → xf index (unlimited lazy additions)
        public Dictionary<string, int> StyleIndexByName = new Dictionary<string, int>();
        public int NextStyleIndex = 164; // first lazily allocated index

        public HashSet<int> UsedStyleIndexes = new HashSet<int>();

        public int LookupStyleId(string key)
        {
            // Null, empty or whitespace keys map to StyleCode0 and are not recorded as used.
            if (string.IsNullOrWhiteSpace(key))
                return StyleCode0;

            if (key == Messages.gnd()) { UsedStyleIndexes.Add(StyleCode3); return StyleCode3; }
            if (key == Messages.gne()) { UsedStyleIndexes.Add(StyleCode4); return StyleCode4; }
            if (key == Messages.gnf()) { UsedStyleIndexes.Add(StyleCode1); return StyleCode1; }
            if (key == Messages.gng()) { UsedStyleIndexes.Add(StyleCode2); return StyleCode2; }
            // These two keys map to 9 and 10, which have no named constant.
            if (key == Messages.gnh()) { UsedStyleIndexes.Add(9); return 9; }
            if (key == Messages.gni()) { UsedStyleIndexes.Add(10); return 10; }

            // Any other key is numbered once: the first unknown key gets 164, the next 165, and a
            // repeated key returns its stored index without advancing NextStyleIndex.
            int index;
            if (!StyleIndexByName.TryGetValue(key, out index))
            {
                index = NextStyleIndex++;
                StyleIndexByName[key] = index;
            }
            UsedStyleIndexes.Add(index);
            return index;
        }

        /// <summary>
        /// Xf index recorded for each (category, format kind) pair.
        /// </summary>
        public Dictionary<System.ValueTuple<int, int>, int> StyleIndexByKey = new Dictionary<System.ValueTuple<int, int>, int>();

        public int MapStyleIndex(int category, bool isNumeric, bool isPercent, bool isDate)
        {
            // Percent takes precedence over date, and date over numeric; for example, isPercent
            // and isNumeric both true give kind 2.
            int kind = isPercent ? 2 : isDate ? 3 : isNumeric ? 1 : 0;
            int index;
            if (StyleIndexByKey.TryGetValue(new System.ValueTuple<int, int>(category, kind), out index))
                return index;
            // With no recorded entry, numeric cells fall back to StyleCode3 and all others to
            // StyleCode2, so a percent or date cell with isNumeric false gets StyleCode2.
            return isNumeric ? StyleCode3 : StyleCode2;
        }
    }
}

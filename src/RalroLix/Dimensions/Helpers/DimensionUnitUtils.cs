/*
 * Converts lengths between Revit's internal feet and the project's length unit, and supplies
 * default offset and spacing values for each unit. GetProjectLengthUnit copies the symbol and
 * factors from UniversalUnitHelper. The converters multiply by those factors and fall back to
 * millimetres when no unit info is given. Every default helper returns roughly half a metre
 * expressed in the project unit.
 */
using System;
using Autodesk.Revit.DB;
using RalroLix.Helpers;

namespace RalroLix.Dimensions.Helpers
{
    /// <summary>
    /// The defaults describe millimetres: 304.8 mm per foot, and its reciprocal for the other
    /// direction.
    /// </summary>
    public class DimensionProjectUnitInfo
    {
        public string Symbol { get; set; } = "mm";
        public double FactorToFeet { get; set; } = 0.0032808398950131233;    // mm -> feet factor
        public double FactorFromFeet { get; set; } = 304.8;         // feet -> mm factor
    }

    public static class DimensionUnitUtils
    {
        public static DimensionProjectUnitInfo GetProjectLengthUnit(Document doc)
        {
            // Delegate to the universal unit helper
            App.FamilyAnalysis.UnitInfo ui = UniversalUnitHelper.GetUnitInfo(doc);
            return new DimensionProjectUnitInfo
            {
                Symbol = ui.Symbol,
                FactorFromFeet = ui.FactorFromFeet,
                FactorToFeet = ui.FactorToFeet
            };
        }

        /// <summary>
        /// For example, 10 ft with millimetre info gives 10 × 304.8 = 3048. A null unitInfo uses
        /// the same millimetre factor.
        /// </summary>
        public static double FeetToProjectUnit(double feet, DimensionProjectUnitInfo unitInfo)
        {
            if (unitInfo == null) return feet * 304.8; // fallback to mm
            return feet * unitInfo.FactorFromFeet;
        }

        /// <summary>
        /// This is the inverse of FeetToProjectUnit: 3048 with millimetre info gives 3048 ×
        /// 0.0032808… = 10 ft. The null fallback divides by 304.8 and gets the same result.
        /// </summary>
        public static double ProjectUnitToFeet(double valueInUnit, DimensionProjectUnitInfo unitInfo)
        {
            if (unitInfo == null) return valueInUnit / 304.8; // fallback to mm
            return valueInUnit * unitInfo.FactorToFeet;
        }

        /// <summary>
        /// The unit is looked up again on every call, and the value is rounded to one decimal in
        /// the current culture's number format. For example, 10 ft becomes "3048.0 mm".
        /// </summary>
        public static string FormatLengthWithUnit(Document doc, double lengthFeet)
        {
            var unitInfo = GetProjectLengthUnit(doc);
            double value = FeetToProjectUnit(lengthFeet, unitInfo);

            string formatted = value.ToString("F1");
            return $"{formatted} {unitInfo.Symbol}";
        }

        // Default offsets based on unit logic (Total Dimension Offset)
        public static double GetDefaultOffset(DimensionProjectUnitInfo unitInfo)
        {
            // Each value is close to 0.5 m in the given unit (0.5 m ≈ 1.64 ft ≈ 19.68 in). An
            // unknown symbol or null info falls back to 500, the millimetre value.
            if (unitInfo == null) return 500.0;

            switch (unitInfo.Symbol)
            {
                case "mm": return 500.0;
                case "cm": return 50.0;
                case "m": return 0.5;
                case "ft": return 1.64;
                case "in": return 19.68;
                default: return 500.0;
            }
        }

        // Default spacing based on unit logic (Detailed Dimension Spacing)
        public static double GetDefaultSpacing(DimensionProjectUnitInfo unitInfo)
        {
            // Uses the same table as GetDefaultOffset, but changing one does not change the other.
            if (unitInfo == null) return 500.0;

            switch (unitInfo.Symbol)
            {
                case "mm": return 500.0;
                case "cm": return 50.0;
                case "m": return 0.5;
                case "ft": return 1.64;
                case "in": return 19.68;
                default: return 500.0;
            }
        }

        // =================================================================
        // EXTERIOR DEFAULTS
        // =================================================================
        public static double GetDefaultExteriorOffset(DimensionProjectUnitInfo unitInfo)
        {
            // The exterior offset uses the same half-metre table as the interior defaults.
            if (unitInfo == null) return 500.0;

            switch (unitInfo.Symbol)
            {
                case "mm": return 500.0;
                case "cm": return 50.0;
                case "m": return 0.5;
                case "ft": return 1.64;
                case "in": return 19.68;
                default: return 500.0;
            }
        }

        public static double GetDefaultExteriorSpacing(DimensionProjectUnitInfo unitInfo)
        {
            // The exterior spacing uses the same table again, with the same 500 fallback for an
            // unknown symbol or null info.
            if (unitInfo == null) return 500.0;

            switch (unitInfo.Symbol)
            {
                case "mm": return 500.0;
                case "cm": return 50.0;
                case "m": return 0.5;
                case "ft": return 1.64;
                case "in": return 19.68;
                default: return 500.0;
            }
        }
    }
}

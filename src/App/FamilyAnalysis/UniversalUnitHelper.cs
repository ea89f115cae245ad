/*
 * Works out which length unit a Revit document displays and gives factors for converting between
 * that unit and Revit's internal feet. GetUnitInfo reads the length format options by reflection,
 * trying one API shape first and a second as a fallback. It then matches the unit identifier's
 * text against known substrings to pick a symbol and factor. The conversion and formatting helpers
 * call GetUnitInfo on every use, so each call reflects the document's current units. Failures and
 * unrecognised identifiers end with the 304.8 (millimetres per foot) settings.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace App.FamilyAnalysis
{
    /// <summary>
    /// FactorToFeet and FactorFromFeet must stay reciprocals. The setters don't enforce this, so
    /// GetUnitInfo recomputes FactorToFeet after setting FactorFromFeet.
    /// </summary>
    public class UnitInfo
    {
        public string Symbol { get; set; } = Resources2.Messages.gnc();
        public double FactorToFeet { get; set; } = 1.0 / 304.8;
        public double FactorFromFeet { get; set; } = 304.8;
    }
}

namespace RalroLix.Helpers
{
    public static class UniversalUnitHelper
    {
        /// <summary>
        /// A null document, or null Units, returns the defaults without touching reflection.
        /// </summary>
        public static App.FamilyAnalysis.UnitInfo GetUnitInfo(Document doc)
        {
            App.FamilyAnalysis.UnitInfo unit = new App.FamilyAnalysis.UnitInfo();
            if (doc == null) return unit;

            try
            {
                Units units = doc.GetUnits();
                if (units == null) return unit;

                // The type, property and method are looked up by name at run time. Each missing
                // piece yields null and drops to the next branch instead of failing.
                Type ft = typeof(Document).Assembly.GetType(Resources2.Messages.jcj());

                if (ft != null)
                {
                    var lengthSpecProp = ft.GetProperty(Resources2.Messages.hpu(), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    var lengthSpecObj = lengthSpecProp?.GetValue(null);

                    if (lengthSpecObj != null)
                    {
                        // GetMethod with the exact parameter type picks the overload that takes
                        // this spec object. A null result means no such overload, and the ?. chain
                        // then skips to the fallback.
                        var getFormatOptionMethod = typeof(Units).GetMethod(Resources2.Messages.jck(), new[] { lengthSpecObj.GetType() });
                        var fo = getFormatOptionMethod?.Invoke(units, new object[] { lengthSpecObj });

                        if (fo != null)
                        {
                            var unitSymbolInfo = fo.GetType().GetMethod(Resources2.Messages.jcl())?.Invoke(fo, null);
                            // A null symbol falls back to a fixed string, which then goes through
                            // the same substring tests as any other identifier.
                            string typeIdString = unitSymbolInfo?.ToString() ?? Resources2.Messages.fft();

                            // Tests are substring matches in this order and the first hit wins, so
                            // an identifier containing two of the substrings takes the earlier
                            // branch.
                            if (typeIdString.IndexOf(Resources2.Messages.jcm(), StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                unit.Symbol = Resources2.Messages.gnc();
                                unit.FactorFromFeet = 304.8;
                            }
                            else if (typeIdString.IndexOf(Resources2.Messages.jcn(), StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                unit.Symbol = Resources2.Messages.jco();
                                unit.FactorFromFeet = 30.48;
                            }
                            else if (typeIdString.IndexOf(Resources2.Messages.jcp(), StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                unit.Symbol = Resources2.Messages.jcq();
                                unit.FactorFromFeet = 0.3048;
                            }
                            else if (typeIdString.IndexOf(Resources2.Messages.jcr(), StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                unit.Symbol = Resources2.Messages.jcs();
                                // A factor of 12.0 from feet means one foot gives 12 units, so
                                // FactorToFeet below becomes 1/12, about 0.0833.
                                unit.FactorFromFeet = 12.0;
                            }
                            else if (typeIdString.IndexOf(Resources2.Messages.jct(), StringComparison.OrdinalIgnoreCase) >= 0 || typeIdString.IndexOf(Resources2.Messages.jcu(), StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                unit.Symbol = Resources2.Messages.jcv();
                                // Either of two substrings selects factor 1.0, which leaves values
                                // in feet unchanged.
                                unit.FactorFromFeet = 1.0;
                            }

                            // This runs after any branch, including no match, in which case
                            // FactorFromFeet keeps its 304.8 default and FactorToFeet stays
                            // 1/304.8.
                            unit.FactorToFeet = 1.0 / unit.FactorFromFeet;
                            return unit;
                        }
                    }
                }

                Type forgeType = typeof(Document).Assembly.GetType(Resources2.Messages.jcw());
                if (forgeType != null)
                {
                    // Enum.Parse throws if the member name is absent, which lands in the catch
                    // below and gives the 304.8 settings.
                    object forgeLenTypeEnum = Enum.Parse(forgeType, Resources2.Messages.jcx());
                    var getFormatOptionMethod = typeof(Units).GetMethod(Resources2.Messages.jck(), new[] { forgeType });
                    var fo = getFormatOptionMethod?.Invoke(units, new object[] { forgeLenTypeEnum });

                    if (fo != null)
                    {
                        // This path reads a property rather than calling a method, and tests its
                        // text against a separate set of substrings, using the same factors and
                        // order.
                        var unitSymbol = fo.GetType().GetProperty(Resources2.Messages.jcy())?.GetValue(fo, null);
                        string typeIdString = unitSymbol?.ToString() ?? Resources2.Messages.fft();

                        if (typeIdString.IndexOf(Resources2.Messages.jcz(), StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            unit.Symbol = Resources2.Messages.gnc();
                            unit.FactorFromFeet = 304.8;
                        }
                        else if (typeIdString.IndexOf(Resources2.Messages.jda(), StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            unit.Symbol = Resources2.Messages.jco();
                            unit.FactorFromFeet = 30.48;
                        }
                        else if (typeIdString.IndexOf(Resources2.Messages.jdb(), StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            unit.Symbol = Resources2.Messages.jcq();
                            unit.FactorFromFeet = 0.3048;
                        }
                        else if (typeIdString.IndexOf(Resources2.Messages.jdc(), StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            unit.Symbol = Resources2.Messages.jcs();
                            unit.FactorFromFeet = 12.0;
                        }
                        else if (typeIdString.IndexOf(Resources2.Messages.jdd(), StringComparison.OrdinalIgnoreCase) >= 0 || typeIdString.IndexOf(Resources2.Messages.jde(), StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            unit.Symbol = Resources2.Messages.jcv();
                            unit.FactorFromFeet = 1.0;
                        }

                        unit.FactorToFeet = 1.0 / unit.FactorFromFeet;
                        return unit;
                    }
                }
            }
            catch
            {
                // Any exception resets all three fields, so a branch that failed after setting
                // only Symbol or FactorFromFeet can't leave them mismatched.
                unit.Symbol = Resources2.Messages.gnc();
                unit.FactorFromFeet = 304.8;
                unit.FactorToFeet = 1.0 / 304.8;
            }

            // Reached after the catch, or when neither API shape produced format options; in the
            // second case the defaults are returned.
            return unit;
        }

        public static double ConvertToFeet(Document doc, double value)
        {
            // Units are looked up again on each call. For example, with FactorFromFeet 30.48, the
            // value 60.96 becomes 60.96 × (1/30.48) = 2.0 feet.
            App.FamilyAnalysis.UnitInfo unit = UniversalUnitHelper.GetUnitInfo(doc);
            return value * unit.FactorToFeet;
        }
        public static double ConvertFromFeet(Document doc, double valueInFeet)
        {
            App.FamilyAnalysis.UnitInfo unit = UniversalUnitHelper.GetUnitInfo(doc);
            return valueInFeet * unit.FactorFromFeet;
        }
        public static string FormatValue(Document doc, double valueInFeet)
        {
            App.FamilyAnalysis.UnitInfo unit = UniversalUnitHelper.GetUnitInfo(doc);
            double val = valueInFeet * unit.FactorFromFeet;
            // The format string takes the converted value as argument 0 and the symbol as argument
            // 1; for example, 2 feet at factor 304.8 passes 609.6.
            return string.Format(Resources2.Messages.jdf(), val, unit.Symbol);
        }
    }
}

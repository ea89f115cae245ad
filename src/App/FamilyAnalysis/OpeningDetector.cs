/*
 * Holds two checks that read an element's instance comments. IsLintelElement looks for localized
 * opening text in the comment, then in the type and family names. IsOrphanedReference looks in the
 * comment for a keyword followed by a numeric id and reports whether that id still resolves to an
 * element in the same document. Both swallow exceptions and then return false.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using RalroLix.Lintels.Helpers;
using RalroLix.Lintels.Models;

namespace App.FamilyAnalysis
{
    public static class OpeningDetector
    {
        /// <summary>
        /// Returns true when the instance comment contains either localized opening text, or when
        /// the family or type name contains the upper form. Every test is a case-sensitive
        /// Contains, and null, invalid or failing elements give false.
        /// </summary>
        public static bool IsLintelElement(Element element)
        {
            if (element is null || !element.IsValidObject)
            {
                return false;
            }

            try
            {
                Parameter placeholderParameter = element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (placeholderParameter != null && placeholderParameter.HasValue)
                {
                    string placeholderValue = placeholderParameter.AsString();
                    if (!string.IsNullOrEmpty(placeholderValue))
                    {
                        if (placeholderValue.Contains(LintelCreatorLocalization.OpeningLower) ||
                            placeholderValue.Contains(LintelCreatorLocalization.OpeningUpper))
                        {
                            return true;
                        }
                    }
                }

                // The name test applies only to family instances that have a type, and only the
                // upper text is checked against the names.
                FamilyInstance familyInstance = element as FamilyInstance;
                if (familyInstance != null && familyInstance.Symbol != null)
                {
                    string symbolName = familyInstance.Symbol.Name ?? string.Empty;
                    string familyName = familyInstance.Symbol.FamilyName ?? string.Empty;

                    if (symbolName.Contains(LintelCreatorLocalization.OpeningUpper) ||
                        familyName.Contains(LintelCreatorLocalization.OpeningUpper))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// A null or invalid element counts as orphaned (true). Otherwise, only a comment holding a
        /// keyword followed by a parsable positive id can give true.
        /// </summary>
        public static bool IsOrphanedReference(Element element)
        {
            if (element is null || !element.IsValidObject)
            {
                return true;
            }

            try
            {
                Parameter hostParameter = element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (hostParameter != null && hostParameter.HasValue)
                {
                    string value = hostParameter.AsString();
                    if (!string.IsNullOrEmpty(value))
                    {
                        // Keywords are localized before matching, and their order decides
                        // precedence: the first keyword followed by a usable id settles the
                        // result.
                        string[] ignoreKeywords = new string[]
                        {
                            LintelCreatorLocalization.GetText("Plain"),
                            LintelCreatorLocalization.GetText("Curtain"),
                            LintelCreatorLocalization.GetText("Panel"),
                            LintelCreatorLocalization.GetText("Picture"),
                            LintelCreatorLocalization.GetText("1080"),
                            LintelCreatorLocalization.GetText("Top")
                        };

                        foreach (string keyword in ignoreKeywords)
                        {
                            // Only the first occurrence of each keyword is examined, and case is
                            // ignored.
                            int index = value.IndexOf(keyword, StringComparison.OrdinalIgnoreCase);
                            if (index >= 0)
                            {
                                string remainder = value.Substring(index + keyword.Length);
                                // The text after the keyword is split on separators and only the
                                // first token is parsed; for a remainder " 512|x" the token is
                                // "512".
                                string possibleId = remainder.Split(new char[] { '|', ';', ' ', '\n', '\r', ',' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                                int parsedId;

                                // A token that is not a positive int, including ids beyond the int
                                // range, is ignored and the next keyword is tried.
                                if (!string.IsNullOrEmpty(possibleId) && int.TryParse(possibleId, out parsedId) && parsedId > 0)
                                {
                                    // The id is looked up in the element's own document. No
                                    // element, or an invalid one, means orphaned; any live element
                                    // means not orphaned.
                                    Element hostElement = element.Document.GetElement(new ElementId((long)parsedId));
                                    if (hostElement is null || !hostElement.IsValidObject)
                                    {
                                        return true;
                                    }
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return false;
        }
    }
}

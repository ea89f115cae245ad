/*
 * Turns a naming rule plus a sheet or view description into a file name. BuildSheetName walks the
 * rule's tokens in order, appending prefix, token values and suffix, then applies casing. Every
 * return path ends in SanitizeFileName. Project name and number come from the item first and fall
 * back to the document's project information. Custom parameters are read from a live element when
 * one is passed, otherwise from the item's cached values. BuildSampleName sends a made-up sheet
 * through the same path so previews match real output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using RalroLix.Publish.Models;

namespace ScheduleExport
{
    public static class SheetNaming
    {
        /// <summary>
        /// Build the final file name using the given rule and sheet view context.
        /// </summary>
        public static string BuildSheetName(NamingRuleConfig rule, SheetViewItem item, Document document = null, Element element = null)
        {
            // With no rule or no tokens, sheets get "number - name", views get their name, and a
            // null item gets "Untitled". Prefix, suffix and casing are not applied on this path.
            if (rule == null || rule.Tokens == null || rule.Tokens.Count == 0)
            {
                string fallback = (item != null && item.IsSheet) ? (item.Number + " - " + item.Name) : (item?.Name ?? "Untitled");
                return SanitizeFileName(fallback);
            }

            // Views keep their own name and bypass the naming rule
            if (item != null && !item.IsSheet && (rule.RuleName == "Preset_Views" || IsNumberSeparatorNameLayout(rule.Tokens)))
            {
                // An empty view name becomes the literal BaseFileName rather than Untitled.
                string viewName = string.IsNullOrEmpty(item.Name) ? "BaseFileName" : item.Name;
                return SanitizeFileName(viewName);
            }

            System.Text.StringBuilder builder = new System.Text.StringBuilder();

            if (!string.IsNullOrEmpty(rule.Prefix))
            {
                builder.Append(rule.Prefix);
            }

            string projectName = item?.ProjectName ?? "";
            string projectNumber = item?.ProjectNumber ?? "";
            
            // Document values only fill gaps, so a non-empty value on the item always wins.
            if (document != null && document.ProjectInformation != null)
            {
                if (string.IsNullOrEmpty(projectName)) projectName = document.ProjectInformation.Name ?? "";
                if (string.IsNullOrEmpty(projectNumber)) projectNumber = document.ProjectInformation.Number ?? "";
            }

            foreach (NamingToken token in rule.Tokens)
            {
                string value = "";

                switch (token.TokenType)
                {
                    case NamingTokenType.SheetNumber:
                        value = item?.Number ?? "";
                        break;
                    case NamingTokenType.SheetName:
                        value = item?.Name ?? "";
                        break;
                    case NamingTokenType.CurrentRevision:
                        value = item?.CurrentRevision ?? "";
                        break;
                    case NamingTokenType.ProjectName:
                        value = projectName;
                        break;
                    case NamingTokenType.ProjectNumber:
                        value = projectNumber;
                        break;
                    case NamingTokenType.Separator:
                        // A separator with no value of its own uses the rule's DefaultSeparator.
                        // For example, SheetNumber, Separator, SheetName with default " - " gives
                        // "A101 - Ground Floor Plan".
                        value = string.IsNullOrEmpty(token.Value) ? rule.DefaultSeparator : token.Value;
                        break;
                    case NamingTokenType.CustomText:
                        value = token.Value ?? "";
                        break;
                    case NamingTokenType.Date:
                        string dateFormat = string.IsNullOrEmpty(token.DateFormat) ? "yyyy-MM-dd" : token.DateFormat;
                        // Uses the local clock at the moment of the call, so names built on either
                        // side of midnight carry different dates.
                        value = DateTime.Now.ToString(dateFormat);
                        break;
                    case NamingTokenType.CustomParameter:
                        // With an element, the parameter is read live and the cache is ignored
                        // even when the parameter is missing. AsString covers text parameters, and
                        // AsValueString gives the formatted display value for other types.
                        if (element != null && !string.IsNullOrEmpty(token.ParameterName))
                        {
                            Parameter parameter = element.LookupParameter(token.ParameterName);
                            if (parameter != null)
                            {
                                value = parameter.AsString() ?? parameter.AsValueString() ?? "";
                            }
                        }
                        else
                        {
                            // This branch also runs when ParameterName is empty. In that case the
                            // cache lookup is skipped and token.Value is used as fallback text.
                            if (item != null && item.ParameterCache != null && !string.IsNullOrEmpty(token.ParameterName) &&
                                item.ParameterCache.TryGetValue(token.ParameterName, out string cachedValue))
                            {
                                value = cachedValue ?? "";
                            }
                            else if (!string.IsNullOrEmpty(token.Value))
                            {
                                value = token.Value;
                            }
                        }
                        break;
                }

                builder.Append(value);
            }

            if (!string.IsNullOrEmpty(rule.Suffix))
            {
                builder.Append(rule.Suffix);
            }

            string result = builder.ToString();

            // Casing applies to the whole result, including prefix, suffix and separators.
            // TitleCase lowercases first because ToTitleCase leaves all-capital words as they are,
            // so "A101 - GROUND" becomes "A101 - Ground".
            switch (rule.Casing)
            {
                case NamingCasing.Uppercase:
                    result = result.ToUpperInvariant();
                    break;
                case NamingCasing.Lowercase:
                    result = result.ToLowerInvariant();
                    break;
                case NamingCasing.TitleCase:
                    result = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(result.ToLowerInvariant());
                    break;
            }

            return SanitizeFileName(result);
        }

        /// <summary>
        /// Build a preview/sample file name using a rule and sample sheet info.
        /// </summary>
        public static string BuildSampleName(NamingRuleConfig rule, string number = "A101", string name = "Ground Floor Plan", string revision = "01")
        {
            // IsSheet is true, so the rule is applied instead of the view bypass. No document or
            // element is passed, so project tokens get no document fallback and custom parameters
            // cannot be read live.
            SheetViewItem sample = new SheetViewItem
            {
                Number = number,
                Name = name,
                CurrentRevision = revision,
                IsSheet = true
            };
            
            return BuildSheetName(rule, sample);
        }

        /// <summary>
        /// Matches only the exact three-token layout SheetNumber, Separator, SheetName; any other
        /// count or order returns false. A rule built this way lets views keep their own name.
        /// </summary>
        private static bool IsNumberSeparatorNameLayout(System.Collections.Generic.List<NamingToken> tokens)
        {
            if (tokens == null || tokens.Count != 3) return false;
            return tokens[0].TokenType == NamingTokenType.SheetNumber &&
                   tokens[1].TokenType == NamingTokenType.Separator &&
                   tokens[2].TokenType == NamingTokenType.SheetName;
        }

        /// <summary>
        /// Sanitize a string to be safe for use as a file name.
        /// </summary>
        public static string SanitizeFileName(string fileName)
        {
            // Null or empty input becomes "Untitled". So does input that is empty after trimming,
            // such as a name made only of spaces.
            if (string.IsNullOrEmpty(fileName)) return "Untitled";

            char[] invalidChars = Path.GetInvalidFileNameChars();
            System.Text.StringBuilder builder = new System.Text.StringBuilder();

            foreach (char character in fileName)
            {
                // Each character from Path.GetInvalidFileNameChars is replaced by an underscore
                // rather than dropped, so "A/101" becomes "A_101" and the length is kept.
                if (Array.IndexOf(invalidChars, character) < 0)
                {
                    builder.Append(character);
                }
                else
                {
                    builder.Append('_');
                }
            }

            string result = builder.ToString().Trim();

            return string.IsNullOrEmpty(result) ? "Untitled" : result;
        }
    }
}

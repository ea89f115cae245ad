/*
 * Plain texts and formats of the Family Manager's services: the project-audit score explanations
 * (FamilyManagerString, by key), the primary-family rationale (L10n.S), the duplicate reasons and
 * the date and size formats (AppConstants).
 */
using System;
using System.Collections.Generic;

namespace App.FamilyAnalysis
{
    /// <summary>Texts of the project audit, looked up by key; an unknown key returns itself.</summary>
    public static class FamilyManagerString
    {
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            ["FM.PA.203"] = "No families loaded in the project.",
            ["FM.PA.546"] = "{0}% of the families come from the library.",
            ["FM.PA.547"] = "{0}% of the families come from the library; some are missing.",
            ["FM.PA.548"] = "Only {0}% of the families come from the library ({1} not in the library).",
            ["FM.PA.549"] = "No health issues found.",
            ["FM.PA.550"] = "{0} families have minor health issues.",
            ["FM.PA.551"] = "{0} families need attention.",
            ["FM.PA.552"] = "No duplicate families.",
            ["FM.PA.553"] = "{0} families are outdated.",
            ["FM.PA.554"] = "All families are up to date.",
            ["FM.PA.555"] = "{0} families are not placed.",
            ["FM.PA.556"] = "All loaded families are placed.",
            ["FM.PA.591"] = "Deprecated",
            ["FM.PA.624"] = "Untitled project",
            ["FM.PA.787"] = "No category",
        };

        public static string Get(string key)
        {
            return key != null && Texts.TryGetValue(key, out var text) ? text : key;
        }
    }

    /// <summary>Texts of the duplicate rationalisation.</summary>
    public static class L10n
    {
        public static class S
        {
            public static string DuplicateRecSingle() => "Only family in its group.";
            public static string DuplicateRecHealth(int score) => $"High health score ({score}).";
            public static string DuplicateRecRecent(DateTime modified) => $"Recently modified ({modified:yyyy-MM-dd}).";
            public static string DuplicateRecMostTypes(int count) => $"Most types ({count}).";
            public static string DuplicateRecApproved(string library) => $"In the approved library {library}.";
            public static string DuplicateRecInUse(int count) => $"In use ({count} times).";
            public static string DuplicateRecMostComprehensive() => "Most comprehensive family of the group.";
            public static string Unknown() => "Unknown";
        }
    }

    /// <summary>Formats and reason texts of the duplicate analysis.</summary>
    public static class AppConstants
    {
        /// <summary>Round-trips through DateTime.TryParse with milliseconds.</summary>
        public const string DatabaseDateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        public const string FormatKb = "0.# 'KB'";
        public const string FormatMb = "0.## 'MB'";

        public const string DupIdenticalFileHash = "Identical file hash (binary equal).";
        public const string DupSameCategoryPrefix = "Same category (";
        public const string DupCategorySuffix = ").";
        public const string DupStructFingerPrefix = "Structural fingerprint: ";
        public const string DupExactTypeSignMatch = " types, exact type signature match.";
        public const string DupDifferentCategoryPrefix = "Different category: ";
        public const string DupSimilarNames = "Similar names (";
        public const string DupModerateNameMatch = "Moderate name match (";
        public const string DupHighSimilarityQuestionMark = "%)?";
        public const string DupHighSimilaritySuffix = "%).";
        public const string DupFamilyNamesDiffer = "Family names differ: ";
        public const string DupMatchingTypeStructure = "Matching type structure (";
        public const string DupPartialTypeOverlap = "Partial type overlap (";
        public const string DupTypeSignatureVaryTypeCounts = "Type signatures vary: ";
        public const string DupTypeSignatureVaryPrefix = "Type counts differ: ";
        public const string DupIdenticalParameterStructure = "Identical parameter structure (";
        public const string DupPartialParameterMatch = "Partial parameter match (";
        public const string DupAlignedFamilyFileSizes = "Aligned file sizes.";
        public const string DupFileSizeDifferenceSuffix = "File sizes differ: ";
        public const string DupDifferentFileHashesBinaryNotEqual = "Different file hashes (not binary equal).";
        public const string DupRevitVersionEnvironmentPrefix = "Saved in different Revit versions: ";
    }
}

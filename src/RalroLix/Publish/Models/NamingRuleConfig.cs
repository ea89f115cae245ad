/*
 * A file-naming rule: an ordered list of tokens (sheet number, name, revision, project values,
 * separators, custom text, date, a sheet parameter) joined between a prefix and a suffix, then
 * cased. SheetNaming turns a rule plus a sheet into a file name; profiles store rules as JSON.
 */
using System.Collections.Generic;
using System.Linq;

namespace RalroLix.Publish.Models
{
    public enum NamingTokenType
    {
        SheetNumber,
        SheetName,
        CurrentRevision,
        ProjectName,
        ProjectNumber,
        Separator,
        CustomText,
        Date,
        CustomParameter
    }

    public enum NamingCasing
    {
        None,
        Uppercase,
        Lowercase,
        TitleCase
    }

    public class NamingToken
    {
        public NamingTokenType TokenType { get; set; }

        /// <summary>
        /// The label shown for the token in the rule builder.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Separator text, custom text, or fallback text for a parameter token.
        /// </summary>
        public string Value { get; set; }

        public string ParameterName { get; set; }

        public string DateFormat { get; set; }

        public NamingToken()
        {
        }

        public NamingToken(NamingTokenType tokenType, string displayName, string value)
        {
            TokenType = tokenType;
            DisplayName = displayName;
            Value = value;
        }

        public NamingToken Clone() => (NamingToken)MemberwiseClone();

        public override string ToString() => DisplayName;
    }

    public class NamingRuleConfig
    {
        public string RuleName { get; set; } = "Default";

        public List<NamingToken> Tokens { get; set; } = new List<NamingToken>();

        /// <summary>
        /// Used by separator tokens that carry no text of their own.
        /// </summary>
        public string DefaultSeparator { get; set; } = " - ";

        public string Prefix { get; set; } = "";

        public string Suffix { get; set; } = "";

        public NamingCasing Casing { get; set; } = NamingCasing.None;

        /// <summary>
        /// Sheet number, separator, sheet name: "A101 - Ground Floor Plan". Views keep their own
        /// name under this layout.
        /// </summary>
        public static NamingRuleConfig CreateDefault()
        {
            return new NamingRuleConfig
            {
                Tokens = new List<NamingToken>
                {
                    new NamingToken(NamingTokenType.SheetNumber, "Sheet Number", ""),
                    new NamingToken(NamingTokenType.Separator, "___", " - "),
                    new NamingToken(NamingTokenType.SheetName, "Sheet Name", "")
                }
            };
        }

        public NamingRuleConfig Clone()
        {
            var copy = (NamingRuleConfig)MemberwiseClone();
            copy.Tokens = Tokens?.Select(t => t.Clone()).ToList();
            return copy;
        }
    }
}

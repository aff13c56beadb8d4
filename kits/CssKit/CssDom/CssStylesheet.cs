/*
 * Parses CSS text into a flat list of rules, each holding its selectors and its expanded
 * declarations. The constructor strips comments and passes the text to ParseBlock. ParseBlock
 * reads preludes and bodies with ReadUntil, so braces, semicolons and commas inside quotes or
 * parentheses do not count. @media blocks that apply to print are parsed into the same Rules list,
 * and other at-rules are skipped. SplitOutside and ParseDeclarations also serve the shorthand
 * expander and style attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using TELTATRO.CoreKit;

namespace TELTATRO.CssKit.CssDom
{
    public partial class CssDeclaration
    {
        public string Property;
        public string Value;
        public bool Important;
    }

    public partial class CssRule
    {
        public List<CssSelector> Selectors = new List<CssSelector>();
        public List<CssDeclaration> Declarations;
    }

    /// <summary>A parsed style sheet: its rules for the print medium, in source order.</summary>
    public partial class CssStylesheet
    {
        public const string kMedium = "print";
        static readonly Regex kComment = new Regex(@"/\*.*?\*/", RegexOptions.Singleline);

        public CssStylesheet(string text, IUrl sourceUrl = null)
        {
            SourceUrl = sourceUrl;
            int pos = 0;
            // Each comment becomes a space, so tokens on either side stay apart.
            ParseBlock(kComment.Replace(text ?? "", " "), ref pos);
        }

        public static CssStylesheet Load(IUrl url)
        {
            // Reads the file at the url's file system path and keeps the url as SourceUrl.
            return new CssStylesheet(File.ReadAllText(url.ToFileSystemPath()), url);
        }

        public IUrl SourceUrl { get; }

        public List<CssRule> Rules { get; } = new List<CssRule>();

        void ParseBlock(string text, ref int pos)
        {
            while (true)
            {
                string prelude = ReadUntil(text, ref pos, "{;}").Trim();
                if (pos >= text.Length || text[pos] == '}')
                {
                    pos++;
                    return;
                }
                char stop = text[pos++];
                // A prelude ended by ';', such as an @import, is discarded.
                if (stop == ';')
                    continue;
                if (prelude.StartsWith("@"))
                {
                    // Only @media lists that include print or all are entered, and the recursive
                    // call adds their rules to this same list.
                    if (prelude.StartsWith("@media", StringComparison.OrdinalIgnoreCase) && IsPrintMedia(prelude.Substring(6)))
                        ParseBlock(text, ref pos);
                    else
                        SkipBlock(text, ref pos);
                    continue;
                }
                // The body runs to the next '}' outside quotes and parentheses, and pos++ steps
                // over that brace.
                string body = ReadUntil(text, ref pos, "}");
                pos++;
                CssRule rule = new CssRule { Declarations = ParseDeclarations(body) };
                // "h1, h2" gives one rule with two selectors that share the declarations.
                foreach (string part in SplitOutside(prelude, ','))
                    rule.Selectors.Add(new CssSelector(part.Trim()));
                Rules.Add(rule);
            }
        }

        static bool IsPrintMedia(string list)
        {
            foreach (string medium in list.Split(','))
            {
                string m = medium.Trim().ToLowerInvariant();
                // "print", "all" and any entry starting with "only print" count, in any case.
                if (m == kMedium || m == "all" || m.StartsWith("only " + kMedium))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Called after the opening '{' has been read, so depth starts at 1. Nested braces outside
        /// quotes raise and lower it, and pos ends just after the matching '}' or at the end of the
        /// text.
        /// </summary>
        static void SkipBlock(string text, ref int pos)
        {
            for (int depth = 1; pos < text.Length && depth > 0; )
            {
                ReadUntil(text, ref pos, "{}");
                if (pos < text.Length)
                    depth += text[pos++] == '{' ? 1 : -1;
            }
        }

        /// <summary>Reads up to the first of <paramref name="stops"/> outside quotes and parentheses.</summary>
        static string ReadUntil(string text, ref int pos, string stops)
        {
            int start = pos;
            char quote = '\0';
            int parens = 0;
            for (; pos < text.Length; pos++)
            {
                char c = text[pos];
                if (quote != '\0')
                {
                    // A backslash inside quotes skips the next character, so an escaped quote does
                    // not close the string.
                    if (c == '\\')
                        pos++;
                    else if (c == quote)
                        quote = '\0';
                }
                else if (c == '"' || c == '\'')
                    quote = c;
                else if (c == '(')
                    parens++;
                else if (c == ')' && parens > 0)
                    parens--;
                else if (parens == 0 && stops.IndexOf(c) >= 0)
                    break;
            }
            // pos stops on the stop character without consuming it, or at the end of the text;
            // after a final backslash it can pass the end, and Min keeps the substring in range.
            return text.Substring(start, Math.Min(pos, text.Length) - start);
        }

        internal static List<string> SplitOutside(string text, char separator)
        {
            List<string> parts = new List<string>();
            // The <= keeps a trailing empty piece, so "a;" gives "a" and "", and "" gives one
            // empty piece; the loop's pos++ steps over the separator.
            for (int pos = 0; pos <= text.Length; pos++)
                parts.Add(ReadUntil(text, ref pos, separator.ToString()));
            return parts;
        }

        /// <summary>Parses "a: b; c: d !important" (a rule's body or a style attribute), shorthands expanded.</summary>
        public static List<CssDeclaration> ParseDeclarations(string text)
        {
            List<CssDeclaration> result = new List<CssDeclaration>();
            foreach (string part in SplitOutside(text ?? "", ';'))
            {
                int colon = part.IndexOf(':');
                // Parts with no colon, or with an empty property name, are skipped.
                if (colon <= 0)
                    continue;
                string value = part.Substring(colon + 1).Trim();
                bool important = false;
                int bang = value.LastIndexOf('!');
                // Example: "red ! IMPORTANT" gives the value "red" with Important set.
                if (bang >= 0 && value.Substring(bang + 1).Trim().Equals("important", StringComparison.OrdinalIgnoreCase))
                {
                    important = true;
                    value = value.Substring(0, bang).Trim();
                }
                // A value wrapped in one pair of matching quotes is unquoted: "'x'" becomes x, but
                // "'a' 'b'" keeps its quotes.
                if (value.Length > 1 && (value[0] == '"' || value[0] == '\'') && value.IndexOf(value[0], 1) == value.Length - 1)
                    value = value.Substring(1, value.Length - 2);
                // Property names are lowercased and values keep their case; every longhand of a
                // shorthand gets the same Important flag.
                string property = part.Substring(0, colon).Trim().ToLowerInvariant();
                foreach (KeyValuePair<string, string> pair in CssShorthands.Expand(property, value))
                    result.Add(new CssDeclaration { Property = pair.Key, Value = pair.Value, Important = important });
            }
            return result;
        }
    }
}

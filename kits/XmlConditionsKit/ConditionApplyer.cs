/*
 * Parses a condition expression once into include and exclude token lists, then walks a node's
 * descendant elements and removes those whose comma- or semicolon-separated TorbeTra:conditions
 * tags fail the include list or satisfy the exclude list. Evaluation is a small recursive-descent
 * parser: ParseOr calls ParseAnd, which calls ParseNot, all sharing one position passed by ref, so
 * not binds tightest, then and, then or. Elements with no tags are never selected for removal
 * themselves.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;

namespace TELTATRO.XmlConditionsKit
{
    /// <summary>
    /// Drops the elements whose TorbeTra:conditions a target's condition expression excludes.
    /// The expression is "include[A or B]", "exclude[C]", both, or a bare expression (an include);
    /// an expression joins condition tags with and, or, not and parentheses.
    /// </summary>
    public partial class ConditionApplyer
    {
        private const string kAttrConditions = "TorbeTra:conditions";

        /// <summary>
        /// Null when the expression has no such part; if include[...] appears more than once, the
        /// last non-empty one wins.
        /// </summary>
        private readonly List<string> mInclude;
        private readonly List<string> mExclude;

        public ConditionApplyer(string expression)
        {
            expression = expression ?? "";
            // Include and exclude are matched case-insensitively. Example: "include[A or B]
            // exclude[C]" gives mInclude = A, or, B and mExclude = C; an empty bracket such as
            // "exclude[]" is skipped.
            foreach (Match m in Regex.Matches(expression, @"(include|exclude)\s*\[([^\]]*)\]", RegexOptions.IgnoreCase))
            {
                List<string> tokens = Tokenize(m.Groups[2].Value);
                if (tokens.Count == 0)
                    continue;
                if (m.Groups[1].Value.ToLowerInvariant() == "include")
                    mInclude = tokens;
                else
                    mExclude = tokens;
            }
            // A bare expression counts as an include only when no bracket appears at all, so
            // "foo[x]" sets neither list and ApplyConditions then does nothing.
            if (mInclude == null && mExclude == null && expression.IndexOf('[') < 0 && expression.Trim().Length > 0)
                mInclude = Tokenize(expression);
        }

        /// <summary>Removes every descendant element of node that the expression excludes.</summary>
        public void ApplyConditions(XmlNode node)
        {
            if (node == null || (mInclude == null && mExclude == null))
                return;

            // Removal waits until the walk ends so the document is not changed while its selected
            // nodes are iterated; a dropped element takes its descendants with it even if they
            // were listed too.
            var drop = new List<XmlNode>();
            foreach (XmlNode e in node.SelectNodes(".//*"))
            {
                // Only descendants are tested, not node itself, and the attribute is looked up by
                // its prefixed name as written.
                XmlAttribute attr = e.Attributes[kAttrConditions];
                if (attr != null && IsExcluded(attr.Value))
                    drop.Add(e);
            }
            foreach (XmlNode e in drop)
                e.ParentNode?.RemoveChild(e);
        }

        private bool IsExcluded(string conditions)
        {
            var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string tag in conditions.Split(',', ';'))
            {
                if (tag.Trim().Length > 0)
                    tags.Add(tag.Trim());
            }
            // Worked case with include A or B and exclude C: tags {A, C} satisfy the include but
            // also the exclude, so the element is dropped; tags {D} fail the include and are
            // dropped; tags {B} stay.
            if (tags.Count == 0)
                return false;
            return (mInclude != null && !Evaluate(mInclude, tags)) || (mExclude != null && Evaluate(mExclude, tags));
        }

        private static List<string> Tokenize(string expression)
        {
            var tokens = new List<string>();
            foreach (Match m in Regex.Matches(expression, @"[()]|[^\s()]+"))
                tokens.Add(m.Value);
            return tokens;
        }

        private static bool Evaluate(List<string> tokens, HashSet<string> tags)
        {
            int pos = 0;
            return ParseOr(tokens, ref pos, tags);
        }

        private static bool ParseOr(List<string> tokens, ref int pos, HashSet<string> tags)
        {
            bool value = ParseAnd(tokens, ref pos, tags);
            while (IsWord(tokens, pos, "or"))
            {
                pos++;
                // |= rather than || so ParseAnd always runs and moves pos past its operand;
                // short-circuiting would leave the position behind and misparse the rest of the
                // tokens.
                value |= ParseAnd(tokens, ref pos, tags);
            }
            return value;
        }

        private static bool ParseAnd(List<string> tokens, ref int pos, HashSet<string> tags)
        {
            bool value = ParseNot(tokens, ref pos, tags);
            while (IsWord(tokens, pos, "and"))
            {
                pos++;
                value &= ParseNot(tokens, ref pos, tags);
            }
            return value;
        }

        private static bool ParseNot(List<string> tokens, ref int pos, HashSet<string> tags)
        {
            // Running out of tokens, as after a trailing "and", reads as false.
            if (pos >= tokens.Count)
                return false;
            if (IsWord(tokens, pos, "not"))
            {
                pos++;
                return !ParseNot(tokens, ref pos, tags);
            }
            if (tokens[pos] == "(")
            {
                pos++;
                bool value = ParseOr(tokens, ref pos, tags);
                // A missing closing parenthesis is tolerated: the group simply ends with the
                // tokens.
                if (pos < tokens.Count && tokens[pos] == ")")
                    pos++;
                return value;
            }
            // Any other token is a tag, matched case-insensitively through the set's comparer;
            // and, or and not themselves are matched case-insensitively by IsWord.
            return tags.Contains(tokens[pos++]);
        }

        private static bool IsWord(List<string> tokens, int pos, string word)
        {
            return pos < tokens.Count && string.Equals(tokens[pos], word, StringComparison.OrdinalIgnoreCase);
        }
    }
}

using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.CatapultProjectKit;
using TELTATRO.XmlKit;

namespace TELTATRO.XmlFormatKit
{
    /// <summary>
    /// Formats auto-number formats (with counters) and cross-reference formats, and builds the
    /// paragraph-number pointers that the compiler resolves once every topic is numbered.
    /// </summary>
    public partial class Formatter
    {
        private const string kParaNumTag = "[!ParaNum:";
        private const string kParaNumOnlyTag = "[!ParaNumOnly:";

        private readonly Dictionary<string, int> mCounters = new Dictionary<string, int>();

        /// <summary>Markup that {pagenum} gives: the target's page number.</summary>
        public string PresetPageNumXml { get; set; }

        /// <summary>Markup that {pagecount} gives.</summary>
        public string PageCount { get; set; }

        /// <summary>Markup that {page} gives: "on page" and the target's page number.</summary>
        public string PresetPageRefXml { get; set; }

        /// <summary>When set, {paranum} and {paranumonly} give pointers that are resolved later.</summary>
        public bool InjectParaNumPointers { get; set; }

        /// <summary>The pointers handed out, each once, in the order they were first used.</summary>
        public List<string> ReferencedParaPointers { get; } = new List<string>();

        /// <summary>The number that {chapnum} gives.</summary>
        public int ChapterNumber { get; set; } = 1;

        public static string FormatParaNumPointerString(string ptr)
        {
            return kParaNumTag + ptr + "]";
        }

        public static string FormatParaNumOnlyPointerString(string ptr)
        {
            return kParaNumOnlyTag + ptr + "]";
        }

        /// <summary>
        /// The same for the same element of any load of a topic: a hash of the element's path
        /// within its document and its text.
        /// </summary>
        public static string GenerateParagraphPointerHashCode(XmlNode node)
        {
            string path = new XmlNodePath(node) + "|" + NormalizeSpace(node.InnerText);
            return ((uint)path.GetHashCode()).ToString("X8");
        }

        /// <summary>A format without a target, such as a skin text; its text is kept as given.</summary>
        public string Format(string text)
        {
            return Format(text, null, false);
        }

        /// <summary>
        /// The markup of a cross-reference to target (null when unresolved) from its format:
        /// {paratext}, {paranum} (the target's auto-number), {paranumonly} (its number only),
        /// {page}, {pagenum}, {pagecount}, {chapnum}. Other text is kept, XML-escaped.
        /// </summary>
        public string FormatCrossReference(string format, XmlNode target)
        {
            return Format(format, target, true);
        }

        public string ExtractParaText(XmlNode node)
        {
            return node == null ? "" : NormalizeSpace(node.InnerText);
        }

        /// <summary>The number of an auto-number text: "Figure 1.2: " gives "1.2", "A. " gives "A".</summary>
        public string ExtractNumber(string text)
        {
            string[] words = (text ?? "").Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
            string found = null;
            foreach (string word in words)
            {
                string trimmed = Regex.Replace(word, @"^[\W_]+|[\W_]+$", "");
                if (trimmed.Length > 0 && (found == null || Regex.IsMatch(trimmed, @"\d") || !Regex.IsMatch(found, @"\d")))
                    found = trimmed;
            }
            return found ?? "";
        }

        /// <summary>
        /// Formats an auto-number: {x+} counts counter x of counterClass up, {x=5} sets it,
        /// {x} shows it, {chapnum} gives ChapterNumber.
        /// </summary>
        internal string FormatAutoNumber(string format, string counterClass)
        {
            return Regex.Replace(format, @"\{(\w+)(\+|=(\d+))?\}", m =>
            {
                string name = m.Groups[1].Value;
                if (name == "chapnum")
                    return ChapterNumber.ToString();
                string key = counterClass + "/" + name;
                int value;
                mCounters.TryGetValue(key, out value);
                if (m.Groups[2].Value == "+")
                    value++;
                else if (m.Groups[3].Success)
                    value = int.Parse(m.Groups[3].Value);
                mCounters[key] = value;
                return value.ToString();
            });
        }

        private string Format(string format, XmlNode target, bool xml)
        {
            if (format == null)
                return null;
            var sb = new StringBuilder();
            int last = 0;
            foreach (Match m in Regex.Matches(format, @"\{(\w+)\}"))
            {
                sb.Append(Text(format.Substring(last, m.Index - last), xml));
                sb.Append(FormatToken(m.Groups[1].Value.ToLowerInvariant(), target) ?? Text(m.Value, xml));
                last = m.Index + m.Length;
            }
            sb.Append(Text(format.Substring(last), xml));
            return sb.ToString();
        }

        private string FormatToken(string token, XmlNode target)
        {
            switch (token)
            {
                case "page":
                    return PresetPageRefXml ?? "";
                case "pagenum":
                    return PresetPageNumXml ?? "";
                case "pagecount":
                    return PageCount ?? "";
                case "chapnum":
                    return ChapterNumber.ToString();
                case "paratext":
                    return target == null ? "" : Text(ExtractParaText(target), true);
                case "paranum":
                case "paranumonly":
                    if (target == null)
                        return "";
                    if (InjectParaNumPointers)
                    {
                        string ptr = GenerateParagraphPointerHashCode(target);
                        if (!ReferencedParaPointers.Contains(ptr))
                            ReferencedParaPointers.Add(ptr);
                        return token == "paranum" ? FormatParaNumPointerString(ptr) : FormatParaNumOnlyPointerString(ptr);
                    }
                    string autoNumber = (target as XmlElement)?.GetAttribute("autonum", CatapultConsts.kTorbeTraNamespace) ?? "";
                    if (autoNumber.Length == 0)
                        autoNumber = (target as XmlElement)?.GetAttribute("TorbeTra:autonum") ?? "";
                    return Text(token == "paranum" ? autoNumber : ExtractNumber(autoNumber), true);
                default:
                    return null;
            }
        }

        private static string Text(string text, bool xml)
        {
            return xml ? text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") : text;
        }

        private static string NormalizeSpace(string text)
        {
            return Regex.Replace(text ?? "", @"\s+", " ").Trim();
        }
    }
}

using System.Xml;
using TELTATRO.CssKit;
using TELTATRO.XmlKit;

namespace TELTATRO.XmlFormatKit
{
    /// <summary>Formats the auto-numbers of topic documents, keeping the counters between topics.</summary>
    public partial class DocumentFormatter
    {
        public Formatter Formatter { get; } = new Formatter();

        /// <summary>When set, each auto-number is written to its element's TorbeTra:autonum.</summary>
        public bool SetAttributes { get; set; }

        /// <summary>
        /// Numbers, in document order, each element whose style has an mc-auto-number-format. The
        /// counters are kept per mc-auto-number-class (default: the element name and its class).
        /// </summary>
        public void FormatAutoNumbers(XmlDocument doc, object context, CssComputedStylesheet stylesheet)
        {
            foreach (XmlElement e in doc.SelectNodes("//*"))
            {
                CssComputedStyle style = stylesheet.GetStyle(e);
                string format = style.LookupString("mc-auto-number-format", "");
                if (format.Length == 0 || format == "none")
                    continue;
                string counterClass = style.LookupString("mc-auto-number-class", e.Name + "." + e.GetAttribute("class"));
                string number = Formatter.FormatAutoNumber(format, counterClass);
                if (SetAttributes)
                    XmlNodeWrapper.SetAttribute(e, "TorbeTra:autonum", number);
            }
        }
    }
}

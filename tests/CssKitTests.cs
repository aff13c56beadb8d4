/*
 * Checks the CSS engine end to end: stylesheets are parsed from text and combined into a
 * CssComputedStylesheet, which is then asked for the style of elements in small XHTML documents,
 * each found by id. The facts cover selector matching with specificity, source order, media blocks
 * and !important; inheritance and relative units; skipping local styling that comes from style and
 * dir attributes; converting lengths to points; and collecting stylesheet links from a topic head.
 */
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.CssKit.CssDom;
using TELTATRO.XmlKit;
using Xunit;

namespace TELTATRO.Tests
{
    public class CssKitTests
    {
        static XmlDocument Doc(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        /// <summary>
        /// Wraps one parsed sheet in the computed stylesheet that answers style queries for
        /// elements.
        /// </summary>
        static CssComputedStylesheet Sheet(string css)
        {
            return new CssComputedStylesheet(new[] { new CssStylesheet(css) });
        }

        static XmlElement Find(XmlDocument doc, string id)
        {
            // The id goes straight into the XPath literal, so it must not contain an apostrophe.
            return (XmlElement)doc.SelectSingleNode("//*[@id='" + id + "']");
        }

        [Fact]
        public void SelectorsMatchAndSpecificityThenOrderDecide()
        {
            // The commented-out rule, the :hover and sibling selectors and the screen block must
            // leave the checks below unchanged, while the print block does apply.
            CssComputedStylesheet css = Sheet(@"
                /* p { color: comment } */
                #x { color: id }
                p.note { color: class }
                p { color: type; margin-top: 1pt }
                div > p { margin-top: 2pt }
                body p { margin-bottom: 3pt }
                div p { margin-bottom: 4pt }
                TorbeTra|footnote { mc-footnote-style: 'Fn' }
                p:hover, li + li { color: pseudo }
                @media screen { p { color: screen } }
                @media print { p.late { color: print; font-weight: bold !important } }
                .late { font-weight: normal }
                @page { margin: 1in }");
            XmlDocument doc = Doc("<html xmlns:TorbeTra='urn:t'><body><div><p id='a'>a</p><section><p id='b' class='note late'>b</p></section>" +
                "<p id='x' class='note'>x</p><TorbeTra:footnote id='f'/></div><footnote id='g'/></body></html>");

            CssComputedStyle a = css.GetStyle(Find(doc, "a"));
            // For a, "p" is the only matching color rule. "div > p" has two type selectors and
            // beats "p" for margin-top. "body p" and "div p" tie in specificity, so the later rule
            // gives 4pt.
            Assert.Equal("type", a.LookupString("color"));
            Assert.Equal("2pt", a.LookupString("margin-top"));
            Assert.Equal("4pt", a.LookupString("margin-bottom"));

            // b sits inside a section, so "div > p" fails and margin-top falls back to 1pt.
            // "p.note" and the print rule "p.late" tie, so the later print rule wins, and its
            // !important bold beats the later ".late { normal }".
            CssComputedStyle b = css.GetStyle(Find(doc, "b"));
            Assert.Equal("print", b.LookupString("color"));
            Assert.Equal("1pt", b.LookupString("margin-top"));
            Assert.Equal("bold", b.LookupString("font-weight"));

            // The id selector outranks the class and type rules for x.
            Assert.Equal("id", css.GetStyle(Find(doc, "x")).LookupString("color"));
            // The namespaced selector matches the TorbeTra:footnote element but not the plain
            // footnote element.
            Assert.Equal("Fn", css.GetStyle(Find(doc, "f")).LookupString("mc-footnote-style"));
            Assert.Null(css.GetStyle(Find(doc, "g")).LookupString("mc-footnote-style"));

            CssInheritedStyle p = css.GetInheritedStyle(Find(doc, "a"));
            // p is a block, while the unknown footnote element defaults to inline.
            Assert.Equal(CssDisplayType.Block, p.DisplayType);
            Assert.Equal(CssDisplayType.Inline, css.GetInheritedStyle(Find(doc, "g")).DisplayType);
        }

        [Fact]
        public void InheritedPropertiesPassDownOthersDoNot()
        {
            // body sets 10pt, p's 1.5em gives 15pt, and span's 50% of that gives 7.5pt. color and
            // mc-footnote-position reach span by inheritance but margins do not, so h1 has no
            // margin-left. span's explicit "inherit" takes p's 2pt from the shorthand "1em 2pt".
            CssComputedStylesheet css = Sheet(@"
                body { font-size: 10pt; color: #0a0; margin-left: 5pt; mc-footnote-position: topic; mc-proxy: toc; direction: rtl }
                p { font-size: 1.5em; border: thin solid red; margin: 1em 2pt }
                span { margin-left: inherit; font-size: 50% }
                h1 { text-align: end }");
            XmlDocument doc = Doc("<html><body><p id='p'><span id='s'>x</span></p><h1 id='h'>h</h1></body></html>");
            CssComputedStyle p = css.GetStyle(Find(doc, "p"));
            CssComputedStyle s = css.GetStyle(Find(doc, "s"));

            Assert.Equal(15f, p.FontSizePoints);
            Assert.Equal(7.5f, s.FontSizePoints);
            Assert.Equal("#0a0", s.LookupString("color"));
            Assert.Equal("topic", s.LookupString("mc-footnote-position"));
            Assert.Equal("2pt", s.LookupString("margin-left"));
            Assert.Null(css.GetStyle(Find(doc, "h")).LookupString("margin-left"));
            // mc-proxy is not inherited by the normal lookups; only LookupFullyInheritedString
            // walks up to body for it.
            Assert.Null(s.LookupString("mc-proxy"));
            Assert.Equal("toc", s.LookupFullyInheritedString("mc-proxy"));
            Assert.Null(s.LookupInheritedString("mc-proxy"));
            // Even with every local source skipped, the uncached style still inherits color from
            // the ancestors.
            Assert.Equal("#0a0", ((CssComputedStyle)css.GetUncachedStyle(Find(doc, "s"), Find(doc, "s"), CssSkipLocalStyle.AllLocal)).LookupString("color"));

            CssInheritedStyle ps = new CssInheritedStyle(p);
            // The three-digit color is expanded to six upper-case hex digits without the "#".
            Assert.Equal("00AA00", ps.Color);
            Assert.Equal(CssDirection.Rtl, ps.Direction);
            Assert.Equal(CssTextAlign.Right, ps.TextAlign);
            Assert.Equal(CssTextAlign.Left, css.GetInheritedStyle(Find(doc, "h")).TextAlign);
            // The "1em" top margin uses p's own 15pt font size. The "thin" border width is
            // expected as 0.75pt, and h1, which has no border, gives 0.
            Assert.Equal(15f, ps.Margin.Top);
            Assert.Equal(2f, ps.Margin.Right);
            Assert.Equal(0.75f, ps.BorderWidths.Left);
            Assert.Equal(0f, css.GetInheritedStyle(Find(doc, "h")).BorderWidths.Top);
        }

        [Fact]
        public void LocalStyleIsSkippedAsAsked()
        {
            // The dir attribute says rtl while the p rule says ltr; the checks expect the
            // stylesheet rule to win.
            CssComputedStylesheet css = Sheet(".c { color: red; background-color: gray } p { direction: ltr }");
            XmlDocument doc = Doc("<html><body><p id='p' class='c' dir='rtl' style='color: blue; position: absolute'>x</p></body></html>");
            XmlElement p = Find(doc, "p");

            // The style attribute's blue beats the class rule's red; with Exclude the style
            // attribute is ignored and red comes back.
            CssComputedStyle all = css.GetStyle(p, null, CssSkipLocalStyle.No);
            Assert.Equal("blue", all.LookupString("color"));
            Assert.Equal("ltr", all.LookupString("direction"));
            Assert.Equal("red", css.GetStyle(p, null, CssSkipLocalStyle.Exclude).LookupString("color"));

            // No rule matches div, so its direction comes only from its dir attribute: rtl when
            // local style is used, and ltr when AllLocal drops the attribute.
            XmlElement div = doc.CreateElement("div");
            div.SetAttribute("dir", "rtl");
            Assert.Equal(CssDirection.Rtl, new CssInheritedStyle(css.GetUncachedStyle(div, div, CssSkipLocalStyle.No)).Direction);
            Assert.Equal(CssDirection.Ltr, new CssInheritedStyle(css.GetUncachedStyle(div, div, CssSkipLocalStyle.AllLocal)).Direction);

            // The clone keeps its class and attributes, but the rename stops "p" rules from
            // matching. BackgroundAndAbsolutelyPositioned keeps the style attribute's color and
            // the dir attribute, but drops background-color and position.
            XmlNode dummy = XmlNodeWrapper.ReplaceName(p.CloneNode(false), "dummy");
            ICssStyle local = css.GetUncachedStyle(dummy, dummy, CssSkipLocalStyle.BackgroundAndAbsolutelyPositioned);
            CssComputedStyle l = new CssComputedStyle(local, true);
            Assert.Equal("blue", l.LookupString("color"));
            Assert.Equal("rtl", l.LookupString("direction"));
            Assert.Null(l.LookupString("background-color"));
            Assert.Null(l.LookupString("position"));
        }

        [Fact]
        public void LengthsConvertToPoints()
        {
            // Worked values: 0.75in × 72 = 54pt; 2.54cm and 25.4mm are each one inch; 2pc × 12 =
            // 24pt; 96px at 96 per inch is 72pt. em and % use the point size passed in, so 2em and
            // 50% of 10 give 20 and 5.
            Assert.Equal(54f, new Value("0.75in").GetPointValue(100), 3);
            Assert.Equal(72f, new Value("2.54cm").GetPointValue(), 3);
            Assert.Equal(72f, new Value("25.4mm").GetPointValue(), 3);
            Assert.Equal(24f, new Value("2pc").GetPointValue(), 3);
            Assert.Equal(72f, new Value("96px").GetPointValue(), 3);
            Assert.Equal(20f, new Value("2em").GetPointValue(10), 3);
            Assert.Equal(5f, new Value("50%").GetPointValue(10), 3);
            Assert.Equal(7f, new Value("10%").GetFlooredPointValue(100, 12), 3);
            Assert.Equal(Unit.Percent, new Value("10%").Unit);
            // IsNumber is false for words and for null. GetIntValue reads the leading number of
            // "3px" and returns the fallback for "auto".
            Assert.True(new Value("5").IsNumber);
            Assert.False(new Value("five").IsNumber);
            Assert.False(new Value(null).IsNumber);
            Assert.Equal(3, Value.GetIntValue("3px", 0));
            Assert.Equal(-1, Value.GetIntValue("auto", -1));
        }

        [Fact]
        public void TopicStylesheetLinksAreTheHeadsStylesheetLinksAndStyles()
        {
            XmlDocument doc = Doc("<html><head><link rel='stylesheet' href='../S.css'/><link rel='icon' href='i.png'/><style>p{}</style></head><body/></html>");
            CssStylesheetLinkList links = new CssStylesheetLinkList();
            // Only the link with rel="stylesheet" and the inline style element are collected, in
            // document order; the icon link is skipped.
            CssStylesheetLinkList.CollectHtmlStylesheets(new Url("/p/Content/Sub/A.htm"), doc.DocumentElement, null, StylesheetType.Css, links);
            Assert.Equal(new[] { "link", "style" }, links.Select(l => l.XmlNode.Name));
        }
    }
}

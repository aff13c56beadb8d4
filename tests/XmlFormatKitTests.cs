/*
 * Checks three XML formatting passes on small in-memory topics: CSS auto-numbering, condition
 * filtering and cross-reference paragraph pointers. Each test runs a formatter or ConditionApplyer
 * over documents built by Load and reads the result back from the changed DOM. The auto-number
 * test reuses one DocumentFormatter for two documents, so its counters carry across calls and the
 * call order matters.
 */
using System.Xml;
using TELTATRO.CssKit;
using TELTATRO.CssKit.CssDom;
using TELTATRO.XmlConditionsKit;
using TELTATRO.XmlFormatKit;
using Xunit;

public class XmlFormatKitTests
{
    /// <summary>
    /// Spliced into each root element so that prefixed attributes parse; LoadXml rejects an
    /// undeclared prefix.
    /// </summary>
    private const string kNs = "xmlns:TorbeTra=\"http://www.teltatro.com/TorbeTra\"";

    private static XmlDocument Load(string xml)
    {
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        return doc;
    }

    [Fact]
    public void AutoNumbersCountPerClassAcrossTopics()
    {
        // Both h2 rules match h2.restart, so it keeps class heading and shares the plain h2
        // counter, while p.Figure counts alone; restart prints the chapter number and resets n to
        // 1.
        var css = new CssStylesheet("h2 { mc-auto-number-format: '{n+}. '; mc-auto-number-class: heading }\n"
            + "h2.restart { mc-auto-number-format: '{chapnum}.{n=1} ' }\np.Figure { mc-auto-number-format: 'Figure {n+}: ' }");
        var stylesheet = new CssComputedStylesheet(new[] { css });
        var formatter = new DocumentFormatter { SetAttributes = true };
        formatter.Formatter.ChapterNumber = 3;

        XmlDocument first = Load("<html " + kNs + "><body><h2>A <span>s</span></h2><p class='Figure'>f</p><h2>B</h2><p class='Figure'>g</p>"
            + "<p>plain</p><h2 class='restart'>C</h2><h2>D</h2></body></html>");
        formatter.FormatAutoNumbers(first, null, stylesheet);
        XmlDocument second = Load("<html " + kNs + "><body><h2>E</h2></body></html>");
        formatter.FormatAutoNumbers(second, null, stylesheet);

        // Trace: A=1, B=2, C resets to 1 and prints 3.1 with ChapterNumber 3, D continues at 2;
        // figures count 1 and 2; the span and plain p get no attribute.
        Assert.Equal(new[] { "1. ", "Figure 1: ", "2. ", "Figure 2: ", "3.1 ", "2. " }, AutoNumbers(first));
        // E continues from D in the earlier document, giving 3.
        Assert.Equal(new[] { "3. " }, AutoNumbers(second));
    }

    /// <summary>
    /// HasAttribute matches the qualified name, so the prefix must be the one declared in kNs.
    /// </summary>
    private static string[] AutoNumbers(XmlDocument doc)
    {
        var numbers = new System.Collections.Generic.List<string>();
        foreach (XmlElement e in doc.SelectNodes("//*"))
        {
            if (e.HasAttribute("TorbeTra:autonum"))
                numbers.Add(e.GetAttribute("TorbeTra:autonum"));
        }
        return numbers.ToArray();
    }

    [Fact]
    public void ConditionsDropWhatTheExpressionExcludes()
    {
        // a carries Print, b carries A and Web, c has none, and d gets B only through its div.
        string xml = "<html " + kNs + "><body><p id='a' TorbeTra:conditions='Default.Print'>x</p>"
            + "<p id='b' TorbeTra:conditions='Default.A, Default.Web'>y</p><p id='c'>z</p>"
            + "<div TorbeTra:conditions='Default.B'><p id='d'>w</p></div></body></html>";

        XmlDocument doc = Load(xml);
        new ConditionApplyer("exclude[Default.Print]").ApplyConditions(doc);
        Assert.Equal(new[] { "b", "c", "d" }, Ids(doc));

        doc = Load(xml);
        new ConditionApplyer("include[Default.A or Default.B] exclude[Default.Web]").ApplyConditions(doc);
        // b matches A but the Web exclusion drops it; a matches no include; c survives untagged, d
        // through the div's B.
        Assert.Equal(new[] { "c", "d" }, Ids(doc));

        doc = Load(xml);
        new ConditionApplyer("not (Default.Print or Default.B)").ApplyConditions(doc);
        // A bare expression keeps elements for which it is true; the div fails, and removing it
        // takes d too.
        Assert.Equal(new[] { "b", "c" }, Ids(doc));
    }

    private static string[] Ids(XmlDocument doc)
    {
        var ids = new System.Collections.Generic.List<string>();
        foreach (XmlElement p in doc.SelectNodes("//p"))
            ids.Add(p.GetAttribute("id"));
        return ids.ToArray();
    }

    [Fact]
    public void ParagraphNumberPointerResolvesToTheSameParagraph()
    {
        string xml = "<html><body><h2>Setup</h2><h2>Usage</h2></body></html>";
        XmlDocument target = Load(xml);
        var formatter = new DocumentFormatter().Formatter;
        formatter.InjectParaNumPointers = true;
        formatter.PresetPageRefXml = "<span>$xrefpageref$</span>";

        XmlNode usage = target.SelectSingleNode("//h2[2]");
        // The literal ampersand comes back escaped as &amp;, while PresetPageRefXml is inserted
        // verbatim for {page}.
        string markup = formatter.FormatCrossReference("See {paranumonly} \"{paratext}\" {page} & more", usage);

        // The processed copy of the topic gives the same pointer for the same paragraph; its sibling, or another topic's paragraph at the same place, another one.
        XmlDocument processed = Load(xml);
        string ptr = Formatter.GenerateParagraphPointerHashCode(processed.SelectSingleNode("//h2[2]"));
        Assert.NotEqual(ptr, Formatter.GenerateParagraphPointerHashCode(processed.SelectSingleNode("//h2[1]")));
        Assert.NotEqual(ptr, Formatter.GenerateParagraphPointerHashCode(Load(xml.Replace("Usage", "Other")).SelectSingleNode("//h2[2]")));
        Assert.Equal(new[] { ptr }, formatter.ReferencedParaPointers.ToArray());
        Assert.Equal("See " + Formatter.FormatParaNumOnlyPointerString(ptr) + " \"Usage\" <span>$xrefpageref$</span> &amp; more", markup);

        // The Word compiler finds chapters to resolve by the text before a sample pointer; both tag forms must hold it.
        string wrapper = Formatter.FormatParaNumPointerString("111");
        // Cuts the sample one character before 111, leaving only the text ahead of the pointer
        // value.
        wrapper = wrapper.Substring(0, wrapper.IndexOf("111") - 1);
        Assert.Contains(wrapper, Formatter.FormatParaNumOnlyPointerString(ptr));
        Assert.NotEqual(Formatter.FormatParaNumPointerString(ptr), Formatter.FormatParaNumOnlyPointerString(ptr));

        // Label text and trailing punctuation are stripped, keeping dotted numbers and letters.
        Assert.Equal("1.2", formatter.ExtractNumber("Figure 1.2: "));
        Assert.Equal("A", formatter.ExtractNumber("A. "));
    }
}

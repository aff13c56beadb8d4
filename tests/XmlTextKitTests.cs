/*
 * Lays out small topics with BoxDocumentCompiler and checks the box tree it builds. Lay wraps head
 * and body markup into a namespaced html document, runs Layout and returns the BoxLayout. Find
 * maps an element, chosen by tag name and document-order index, back to its box through LookupBox.
 * One test covers box kinds and display types per element, the other table cell placement across
 * spans and column widths.
 */
using System.Linq;
using System.Xml;
using TELTATRO.CatapultCompilerKit;
using TELTATRO.CssKit;
using TELTATRO.XmlTextKit;
using Xunit;

public class XmlTextKitTests
{
    static BoxLayout Lay(string head, string body)
    {
        // PreserveWhitespace keeps the lone space between b and a as its own node, which becomes
        // the #whitespace box.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml("<html xmlns:TorbeTra=\"http://www.teltatro.com/TorbeTra\"><head>" + head + "</head><body>" + body + "</body></html>");
        var compiler = new BoxDocumentCompiler(null);
        compiler.Layout(doc);
        return compiler.BoxLayout;
    }

    static IBox Find(BoxLayout layout, string name, int index = 0)
    {
        return layout.LookupBox(layout.BoxDocument.XmlDocument.GetElementsByTagName(name)[index]);
    }

    [Fact]
    public void TopicElementsGetTheBoxesAndDisplayTypesTheCompilerDispatchesOn()
    {
        BoxLayout layout = Lay("<style>p.gone { display: none } span.blockish { display: block }</style>",
            "\n  <h1>Title</h1>\n  <p>Text <b>bold</b> <a href=\"t2.htm\">link</a><TorbeTra:footnote>Note</TorbeTra:footnote>" +
            "<TorbeTra:variable name=\"General.Company\"/><TorbeTra:keyword term=\"Box\"/><img src=\"x.png\" width=\"40\"/></p>\n" +
            "  <ul><li>One</li></ul><TorbeTra:tocProxy/><p class=\"gone\">x</p><span class=\"blockish\" dir=\"rtl\">y</span>");

        IBox body = layout.RootBox.BodyBox;
        // The newline-and-indent text between body children yields no box, and the hidden p is
        // still listed here though its box is invisible.
        Assert.Equal(new[] { "h1", "p", "ul", "TorbeTra:tocProxy", "p", "span" }, body.ChildBoxes.Select(b => b.SourceName).ToArray());
        Assert.IsType<InvisibleBox>(Find(layout, "head"));

        IBox p = Find(layout, "p");
        Assert.IsType<BlockBox>(p);
        // "Text " stays #text, while the whitespace-only node between b and a is named
        // #whitespace.
        Assert.Equal(new[] { "#text", "b", "#whitespace", "a", "TorbeTra:footnote", "TorbeTra:variable", "TorbeTra:keyword", "img" }, p.ChildBoxes.Select(b => b.SourceName).ToArray());
        Assert.Equal("Text ", p.ChildBoxes.First().SourceNode.Value);
        IBox bold = Find(layout, "b");
        Assert.IsType<SpanBox>(bold);
        Assert.IsType<StringSimpleBox>(bold.FirstVisibleChildBox);
        // NearestBlockBox skips the enclosing b span and reaches p.
        Assert.Same(p, bold.FirstVisibleChildBox.NearestBlockBox);
        Assert.Same(p.ChildBoxes.ElementAt(2), bold.NextBox);

        // No rule in the head sets these display types.
        Assert.Equal(CssDisplayType.Image, Find(layout, "a").UsedDisplayType);
        Assert.Equal(CssDisplayType.TorbeTraFootnoteBody, Find(layout, "TorbeTra:footnote").UsedDisplayType);
        Assert.Equal(CssDisplayType.TorbeTraVariable, Find(layout, "TorbeTra:variable").UsedDisplayType);
        Assert.Equal(CssDisplayType.TorbeTraConceptLinkPopup, Find(layout, "TorbeTra:keyword").UsedDisplayType);
        IBox img = Find(layout, "img");
        // Width 40 comes from the width attribute.
        Assert.True(img is SpanBox && img.UsedDisplayType == CssDisplayType.InlineImage && img.Width == 40f);

        Assert.True(Find(layout, "ul").IsConsideredList);
        IBox li = Find(layout, "li");
        Assert.Equal(CssDisplayType.ListItem, li.UsedDisplayType);
        Assert.Same(li, li.FirstVisibleChildBox.NearestListItemIncludingSelf);

        IBox proxy = Assert.Single(layout.ProxyBoxes);
        Assert.Equal(CssDisplayType.TorbeTraProxyBlock, proxy.UsedDisplayType);
        // No rule in the head sets mc-proxy, yet the tocProxy box reports toc.
        Assert.Equal("toc", proxy.GetStyle().LookupString("mc-proxy"));

        Assert.IsType<InvisibleBox>(Find(layout, "p", 1));
        IBox blockish = Find(layout, "span");
        // dir="rtl" sets HasRTL on the span's box only; p stays false.
        Assert.True(blockish is BlockBox && blockish.UsedDisplayType == CssDisplayType.Block && ((Box)blockish).HasRTL && !((Box)p).HasRTL);

        // With number 4 the generated prefix text is "4 ".
        var prefix = ((Box)p).GenerateFootnotePrefixXmlFor(Find(layout, "TorbeTra:footnote").SourceElement, 4, true);
        Assert.Equal("4 ", prefix.InnerText);
    }

    [Fact]
    public void TableCellsArePlacedByTheirSpansAndColumnsGetWidths()
    {
        // Grid: a spans columns 0-1 of row 0 and c rows 1-2 of column 0, so f lands in column 1
        // and g in column 2; g asks for five rows but only three exist.
        BoxLayout layout = Lay("", "<table style=\"width: 600px\"><caption>Cap</caption><col width=\"100\"/>" +
            "<tbody><tr><td colspan=\"2\">a</td><td>b</td></tr>" +
            "<tr><td rowspan=\"2\">c</td><td>d</td><td>e</td></tr>" +
            "<tr><td>f</td><td rowspan=\"5\">g</td></tr></tbody></table>");

        var outer = Assert.IsType<TableOuterBox>(Find(layout, "table"));
        Assert.Equal("caption", outer.CaptionBox.SourceName);
        TableBox table = outer.InnerTable;
        Assert.Equal(3, table.Rows.Count);
        Assert.Equal(3, table.Columns.Length);

        // FindCellAt returns a cell only at its origin slot, while FindCellCoveringAt also returns
        // a cell spanning into the slot.
        TableCellBlockBox a = table.FindCellAt(0, 0), c = table.FindCellAt(1, 0), f = table.FindCellAt(2, 1), g = table.FindCellAt(2, 2);
        Assert.Equal(new[] { "a", "c", "f", "g" }, new[] { a, c, f, g }.Select(x => x.SourceElement.InnerText).ToArray());
        Assert.Equal(1, a.ColMaxIndex);
        Assert.Null(table.FindCellAt(0, 1));
        Assert.Same(a, table.FindCellCoveringAt(0, 1));
        Assert.Null(table.FindCellAt(2, 0));
        Assert.Same(c, table.FindCellCoveringAt(2, 0));
        Assert.Equal(2, c.RowMaxIndex);
        // The rowspan of 5 is cut to the one row left.
        Assert.Equal(1, g.RowSpan);
        Assert.Equal("b", table.FindCellAt(0, 2).SourceElement.InnerText);

        // The col element fixes column 0 at 100; the remaining 500 of the 600px table is split
        // evenly, 250 per column.
        Assert.Equal(new[] { 100f, 250f, 250f }, table.Columns.Select(col => col.Width).ToArray());
        // a spans columns 0 and 1, so its width is 100 + 250.
        Assert.Equal(350f, a.Width);
        Assert.False(table.Columns[0].HasPercentWidth);
        // Only column 0 has a col element, so column 1 has no source width.
        Assert.Null(table.Columns[1].SourceWidth);
    }
}

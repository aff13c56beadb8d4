/*
 * Loads a WordprocessingML 2003 XML file into an XmlDocument, lets callers build and edit it
 * through namespace-aware element and attribute helpers, and writes it back as UTF-8 with an XML
 * declaration and the mso-application processing instruction. Load must run before any member that
 * touches the tree, because it creates the document and namespace manager and resets the caches,
 * the annotation counter and the section properties. New children go through AddElement, which
 * puts property children into schema order, or through the Acquire helpers, which reuse an
 * existing child before creating one. Save first moves paragraph-holding hyperlinks into their
 * paragraphs, then writes the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;

namespace TELTATRO.MsWordKit
{
    /// <summary>A WordprocessingML 2003 document (one chapter), loaded from a template and written by the compiler.</summary>
    public partial class MsWordDocument
    {
        /// <summary>
        /// Prefixes used both in XPath queries and in the qualified names given to CreateElement
        /// and SetAttribute; NamespaceOf looks here before asking the document's own declarations.
        /// </summary>
        private static readonly Dictionary<string, string> kNamespaces = new Dictionary<string, string>
        {
            { "w", WordConsts.kWordNs }, { "wx", WordConsts.kAuxNs }, { "aml", WordConsts.kAmlNs },
            { "o", WordConsts.kOfficeNs }, { "v", WordConsts.kVmlNs }, { "dt", WordConsts.kDtNs }
        };

        private XmlDocument mDoc;
        private XmlNamespaceManager mNamespaces;
        /// <summary>
        /// Load sets this to one past the largest integer aml:id in the loaded file, or 0 when
        /// there is none; for ids 3 and 7 it becomes 8.
        /// </summary>
        private int mNextAnnotationId;
        /// <summary>The section properties last created, else the loaded section's: their page width less side margins is the text width tables share.</summary>
        private XmlNode mSectionProperties;

        public IUrl SourceUrl { get; set; }
        public CssDirection BoxDirection { get; set; }
        public string Language { get; set; }
        public bool isRTL { get; set; }
        public CultureInfo LocalMachineCulture { get; set; }
        public int CurrentRowIndex { get; set; }
        public int CurrentColumnIndex { get; set; }
        public int RowCount { get; set; }
        public int ColumnCount { get; set; }
        /// <summary>
        /// Maps a style id to a heading level; Load fills it from the styles' outline levels, which
        /// start at 0 in the file and at 1 here.
        /// </summary>
        public Dictionary<string, int> TocHeadings { get; } = new Dictionary<string, int>();
        public Dictionary<string, StringList> StyleCache { get; } = new Dictionary<string, StringList>();

        /// <summary>The document is written without Word either way; Word (or its stand-in) only converts saved files.</summary>
        public MsWordDocument(bool dontUseWord)
        {
            // Text runs left to right until a caller changes BoxDirection, which
            // CreateSectionProperties reads to decide on w:bidi.
            BoxDirection = CssDirection.Ltr;
        }

        /// <summary>
        /// Replaces any earlier document; mDoc and mNamespaces are null until this has run.
        /// </summary>
        public void Load(IUrl url)
        {
            mDoc = new XmlDocument();
            // Whitespace-only text nodes are dropped, so sibling walks such as LastChild in
            // InsertInSection and LookupLastChildWithTagName meet elements rather than
            // indentation.
            mDoc.PreserveWhitespace = false;
            mDoc.Load(url.ToFileSystemPath());
            mNamespaces = new XmlNamespaceManager(mDoc.NameTable);
            foreach (var kv in kNamespaces)
                mNamespaces.AddNamespace(kv.Key, kv.Value);
            SourceUrl = url;
            TocHeadings.Clear();
            StyleCache.Clear();
            mStyleIds.Clear();
            mNextAnnotationId = 0;
            mSectionProperties = null;
            // Attributes whose value is not an integer are skipped.
            foreach (XmlAttribute a in mDoc.SelectNodes("//@aml:id", mNamespaces))
            {
                int id;
                if (int.TryParse(a.Value, out id) && id >= mNextAnnotationId)
                    mNextAnnotationId = id + 1;
            }
            // AcquireStyles adds w:styles if the template has none, so loading can change the
            // tree; a style with outline level 0 is stored as heading level 1, and int.Parse
            // throws on a non-numeric w:val.
            foreach (XmlNode style in AcquireStyles().ChildNodes)
            {
                XmlNode outline = Find(style, "w:pPr/w:outlineLvl");
                if (outline != null)
                    TocHeadings[GetAttribute(style, "w:styleId")] = int.Parse(GetAttribute(outline, "w:val")) + 1;
            }
        }

        /// <summary>
        /// Overwrites the file the document was loaded from.
        /// </summary>
        public void Save()
        {
            Save(SourceUrl);
        }

        public void Save(IUrl url)
        {
            // Changes the tree in place, so the in-memory document keeps the moved links after
            // saving.
            MoveBlockHyperlinksIntoParagraphs();
            // Setting xml:space="preserve" on the root keeps leading and trailing spaces in text
            // when the file is read back.
            mDoc.DocumentElement.SetAttribute("space", "http://www.w3.org/XML/1998/namespace", "preserve");
            string path = url.ToFileSystemPath();
            string folder = Path.GetDirectoryName(path);
            // A bare file name has no folder part, and then no directory is created.
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            // The declaration and the processing instruction are added only when absent, so
            // repeated saves do not duplicate them; the instruction goes right after the first
            // child, which by then is the declaration.
            if (!(mDoc.FirstChild is XmlDeclaration))
                mDoc.InsertBefore(mDoc.CreateXmlDeclaration("1.0", "UTF-8", "yes"), mDoc.FirstChild);
            bool hasPi = false;
            foreach (XmlNode n in mDoc.ChildNodes)
                hasPi |= n is XmlProcessingInstruction && n.Name == "mso-application";
            if (!hasPi)
                mDoc.InsertAfter(mDoc.CreateProcessingInstruction("mso-application", "progid=\"Word.Document\""), mDoc.FirstChild);
            // UTF8Encoding(false) writes no byte-order mark, matching the UTF-8 declaration.
            XmlWriterSettings settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false) };
            using (XmlWriter writer = XmlWriter.Create(path, settings))
                mDoc.Save(writer);
        }

        /// <summary>A w:hlink that holds paragraphs (a link added to a section) goes into each of them, around its runs.</summary>
        private void MoveBlockHyperlinksIntoParagraphs()
        {
            foreach (XmlNode link in mDoc.SelectNodes("//w:hlink[w:p]", mNamespaces))
            {
                foreach (XmlNode p in link.SelectNodes("w:p", mNamespaces))
                {
                    // A shallow clone keeps the link's attributes but none of its children, so
                    // each paragraph gets its own link; a link holding two paragraphs becomes two
                    // paragraphs, each with a link around its runs, in their original order.
                    XmlNode inner = link.CloneNode(false);
                    // The children are copied to a list first, because appending each one to the
                    // clone removes it from p's ChildNodes; w:pPr stays behind as the paragraph's
                    // properties.
                    foreach (XmlNode child in p.ChildNodes.Cast<XmlNode>().ToList())
                        if (child.Name != "w:pPr")
                            inner.AppendChild(child);
                    p.AppendChild(inner);
                    // Inserting before the link keeps the paragraphs where the link stood.
                    link.ParentNode.InsertBefore(p, link);
                }
                // The emptied link is removed together with anything other than w:p it still held.
                link.ParentNode.RemoveChild(link);
            }
        }

        private XmlNode Find(XmlNode node, string path)
        {
            return node.SelectSingleNode(path, mNamespaces);
        }

        /// <summary>
        /// Returns null for a name without a prefix; a prefix in kNamespaces wins, so "wx:sect"
        /// maps to the auxHint namespace, and any other prefix is resolved in the scope of context,
        /// or of the root when context is null.
        /// </summary>
        private string NamespaceOf(string qualifiedName, XmlNode context)
        {
            int colon = qualifiedName.IndexOf(':');
            if (colon < 0)
                return null;
            string prefix = qualifiedName.Substring(0, colon);
            string ns;
            if (kNamespaces.TryGetValue(prefix, out ns))
                return ns;
            return (context ?? mDoc.DocumentElement).GetNamespaceOfPrefix(prefix);
        }

        /// <summary>
        /// A prefixed name must match the element's qualified name exactly, while a bare name
        /// matches the local name in any namespace, so "p" finds w:p.
        /// </summary>
        private static bool IsNamed(XmlNode node, string name)
        {
            return node.NodeType == XmlNodeType.Element && (node.Name == name || (name.IndexOf(':') < 0 && node.LocalName == name));
        }

        public XmlNode CreateElement(string qualifiedName)
        {
            // A name without a prefix is created in the Word namespace.
            return mDoc.CreateElement(qualifiedName, NamespaceOf(qualifiedName, null) ?? WordConsts.kWordNs);
        }

        /// <summary>
        /// Local names of each parent's Word-namespace children in schema order; AddElement uses
        /// the positions, and a name not listed is simply appended.
        /// </summary>
        private static readonly Dictionary<string, string[]> kChildOrder = new Dictionary<string, string[]>
        {
            { "w:pPr", "pStyle keepNext keepLines pageBreakBefore framePr widowControl listPr supressLineNumbers pBdr shd tabs suppressAutoHyphens kinsoku wordWrap overflowPunct topLinePunct autoSpaceDE autoSpaceDN bidi adjustRightInd snapToGrid spacing ind contextualSpacing suppressOverlap jc textDirection textAlignment outlineLvl divId cnfStyle rPr sectPr pPrChange".Split(' ') },
            { "w:rPr", "rStyle rFonts b b-cs i i-cs caps smallCaps strike dstrike outline shadow emboss imprint noProof snapToGrid vanish webHidden color spacing w kern position sz sz-cs highlight u effect bdr shd fitText vertAlign rtl cs em hyphen lang asianLayout specVanish".Split(' ') },
            { "w:tblPr", "tblStyle tblpPr tblOverlap bidiVisual tblStyleRowBandSize tblStyleColBandSize tblW jc tblCellSpacing tblInd tblBorders shd tblLayout tblCellMar tblLook".Split(' ') },
            { "w:tr", "tblPrEx trPr tc".Split(' ') },
            { "w:tcPr", "tcW gridSpan hmerge vmerge tcBorders shd noWrap tcMar textFlow tcFitText vAlign hideMark".Split(' ') },
            { "w:sectPr", "hdr ftr footnotePr endnotePr type pgSz pgMar paperSrc pgBorders lnNumType pgNumType cols formProt vAlign noEndnote titlePg textFlow bidi rtlGutter docGrid".Split(' ') },
            { "w:style", "name aliases sti basedOn next link hidden semiHidden locked personal personalCompose personalReply uiName rsid pPr rPr tblPr trPr tcPr tblStylePr".Split(' ') },
            { "w:tcBorders", "top left bottom right insideH insideV tl2br tr2bl".Split(' ') },
            { "w:tblBorders", "top left bottom right insideH insideV".Split(' ') },
            { "w:docPr", "view zoom mirrorMargins trackRevisions defaultTabStop evenAndOddHeaders characterSpacingControl footnotePr endnotePr compat docVars".Split(' ') },
            { "w:pBdr", "top left bottom right between bar".Split(' ') }
        };

        /// <summary>Adds a child; in property elements (w:pPr, w:rPr, w:tcPr, ...) it goes to its place in the schema's order.</summary>
        public XmlNode AddElement(XmlNode parent, string qualifiedName)
        {
            XmlNode node = CreateElement(qualifiedName);
            // Run and paragraph properties always become the first child, whatever else the parent
            // holds.
            if ((parent.Name == "w:r" && qualifiedName == "w:rPr") || (parent.Name == "w:p" && qualifiedName == "w:pPr"))
                return parent.PrependChild(node);
            string[] order;
            // Ordering applies only to Word-namespace children of a parent listed in the table.
            if (kChildOrder.TryGetValue(parent.Name, out order) && node.NamespaceURI == WordConsts.kWordNs)
            {
                // The new node goes before the first sibling that comes later in the order or lies
                // in another namespace, while unlisted Word siblings are passed over; adding w:jc
                // to a w:pPr holding pStyle, spacing and rPr puts it before rPr.
                int index = Array.IndexOf(order, node.LocalName);
                if (index >= 0)
                    foreach (XmlNode child in parent.ChildNodes)
                    {
                        int other = Array.IndexOf(order, child.LocalName);
                        if (child.NamespaceURI != WordConsts.kWordNs || other > index)
                            return parent.InsertBefore(node, child);
                    }
            }
            // Reached when the name is unlisted or no later sibling exists.
            return parent.AppendChild(node);
        }

        /// <summary>
        /// Returns the first child matching by IsNamed's rule, or null, including for a null
        /// parent.
        /// </summary>
        public XmlNode LookupChild(XmlNode parent, string name)
        {
            if (parent == null)
                return null;
            foreach (XmlNode child in parent.ChildNodes)
                if (IsNamed(child, name))
                    return child;
            return null;
        }

        /// <summary>
        /// Searches from the end, so it finds the last match.
        /// </summary>
        public XmlNode LookupLastChildWithTagName(XmlNode parent, string name)
        {
            for (XmlNode child = parent.LastChild; child != null; child = child.PreviousSibling)
                if (IsNamed(child, name))
                    return child;
            return null;
        }

        /// <summary>
        /// A missing child is created through AddElement, so it lands in schema order.
        /// </summary>
        public XmlNode AcquireChild(XmlNode parent, string name)
        {
            return LookupChild(parent, name) ?? AddElement(parent, name);
        }

        public XmlNode AcquireElement(XmlNode parent, string name)
        {
            return AcquireChild(parent, name);
        }

        /// <summary>Gets or creates a child, placing a new one before the first sibling named in <paramref name="before"/>.</summary>
        private XmlNode AcquireChildBefore(XmlNode parent, string name, params string[] before)
        {
            // A new node here skips kChildOrder and goes before the first sibling whose qualified
            // name appears in before; for a root holding w:docPr and w:body, AcquireStyles places
            // w:styles before w:docPr.
            XmlNode node = LookupChild(parent, name);
            if (node != null)
                return node;
            node = CreateElement(name);
            foreach (XmlNode child in parent.ChildNodes)
                if (Array.IndexOf(before, child.Name) >= 0)
                    return parent.InsertBefore(node, child);
            return parent.AppendChild(node);
        }

        /// <summary>
        /// Uses the same name rule as IsNamed, so "val" finds w:val; a null node or one without
        /// attributes, such as text, gives defaultValue.
        /// </summary>
        public string GetAttribute(XmlNode node, string name, string defaultValue = null)
        {
            if (node == null || node.Attributes == null)
                return defaultValue;
            foreach (XmlAttribute a in node.Attributes)
                if (a.Name == name || (name.IndexOf(':') < 0 && a.LocalName == name))
                    return a.Value;
            return defaultValue;
        }

        /// <summary>
        /// If several attributes match, the last one is the one changed; a null value removes it.
        /// </summary>
        public void SetAttribute(XmlNode node, string name, string value)
        {
            XmlElement element = (XmlElement)node;
            XmlAttribute existing = null;
            foreach (XmlAttribute a in element.Attributes)
                if (a.Name == name || (name.IndexOf(':') < 0 && a.LocalName == name))
                    existing = a;
            if (value == null)
            {
                if (existing != null)
                    element.Attributes.Remove(existing);
            }
            else if (existing != null)
                existing.Value = value;
            else
            {
                // On a Word element a bare name gets the w: prefix, so "w" on w:pgSz becomes w:w;
                // on other elements a bare name stays unqualified with an empty namespace.
                string qualified = name.IndexOf(':') < 0 && node.NamespaceURI == WordConsts.kWordNs ? "w:" + name : name;
                // A prefix outside kNamespaces is resolved in the scope of the node itself.
                XmlAttribute a = mDoc.CreateAttribute(qualified, NamespaceOf(qualified, node) ?? string.Empty);
                a.Value = value;
                element.Attributes.Append(a);
            }
        }

        public void SetAttribute(XmlNode node, string name, int value)
        {
            // Formatting with the invariant culture keeps the digits independent of the machine's
            // culture.
            SetAttribute(node, name, value.ToString(CultureInfo.InvariantCulture));
        }

        private XmlNode AddElement(XmlNode parent, string name, string attribute, string value)
        {
            XmlNode node = AddElement(parent, name);
            SetAttribute(node, attribute, value);
            return node;
        }

        /// <summary>
        /// Reuses an existing child and overwrites its w:val.
        /// </summary>
        private XmlNode SetVal(XmlNode parent, string name, string value)
        {
            XmlNode node = AcquireChild(parent, name);
            SetAttribute(node, "w:val", value);
            return node;
        }

        public XmlNode AcquireBody()
        {
            // A missing w:body is appended at the end of the root.
            return AcquireChild(mDoc.DocumentElement, "w:body");
        }

        public XmlNode AcquireStyles()
        {
            // A new w:styles goes before w:docPr or w:body, whichever comes first.
            return AcquireChildBefore(mDoc.DocumentElement, "w:styles", "w:docPr", "w:body");
        }

        private XmlNode AcquireDocPr()
        {
            return AcquireChildBefore(mDoc.DocumentElement, "w:docPr", "w:body");
        }

        public XmlNode AcquireSection()
        {
            XmlNode body = AcquireBody();
            // The last wx:sect in the body is the current one; an empty body gets a new section at
            // its end.
            return LookupLastChildWithTagName(body, "wx:sect") ?? AddElement(body, "wx:sect");
        }

        /// <summary>
        /// Always appends a new section, even when the body already has one.
        /// </summary>
        public XmlNode AddSection()
        {
            return AddElement(AcquireBody(), "wx:sect");
        }

        /// <summary>
        /// Builds detached properties for a US Letter page, in twentieths of a point: 12240 by
        /// 15840, top and bottom margins 1440, sides 1800, so the text width is 12240 - 1800 - 1800
        /// = 8640; callers place it with AddTerminatingParagraph or AddSectionProperties.
        /// </summary>
        public XmlNode CreateSectionProperties(string language)
        {
            XmlNode sectPr = CreateElement("w:sectPr");
            XmlNode pgSz = AddElement(sectPr, "w:pgSz");
            SetAttribute(pgSz, "w:w", 12240);
            SetAttribute(pgSz, "w:h", 15840);
            XmlNode pgMar = AddElement(sectPr, "w:pgMar");
            foreach (string side in new[] { "w:top", "w:right", "w:bottom", "w:left" })
                SetAttribute(pgMar, side, side == "w:top" || side == "w:bottom" ? 1440 : 1800);
            SetAttribute(pgMar, "w:header", 720);
            SetAttribute(pgMar, "w:footer", 720);
            SetAttribute(pgMar, "w:gutter", 0);
            SetAttribute(AddElement(sectPr, "w:cols"), "w:space", 720);
            // Either a right-to-left box direction or a right-to-left language tag turns on
            // w:bidi.
            if (BoxDirection == CssDirection.Rtl || IsRtlLanguage(language))
                AddElement(sectPr, "w:bidi");
            return mSectionProperties = sectPr;
        }

        /// <summary>
        /// Tests the lowercased tag by prefix, so "he-IL" and "AR" count as right to left while
        /// "en-US" and null do not.
        /// </summary>
        private static bool IsRtlLanguage(string language)
        {
            if (string.IsNullOrEmpty(language))
                return false;
            string lower = language.ToLowerInvariant();
            return lower.StartsWith("ar") || lower.StartsWith("he") || lower.StartsWith("fa") || lower.StartsWith("ur") || lower.StartsWith("yi");
        }

        /// <summary>Ends the current section with a paragraph that holds its properties (a section break).</summary>
        public XmlNode AddTerminatingParagraph(XmlNode sectPr)
        {
            // AcquireSection creates a section when the body has none.
            XmlNode section = AcquireSection();
            XmlNode p = CreateElement("w:p");
            // The break paragraph goes before the section's trailing w:sectPr if there is one.
            InsertInSection(section, p);
            // Detaching first lets the section's own trailing properties be moved into the break
            // paragraph.
            if (sectPr.ParentNode != null)
                sectPr.ParentNode.RemoveChild(sectPr);
            AddElement(p, "w:pPr").AppendChild(sectPr);
            return p;
        }

        /// <summary>Moves the section properties to the end of the last section.</summary>
        public void AddSectionProperties(XmlNode sectPr)
        {
            // Appended last, the properties stay at the end, because InsertInSection puts later
            // blocks before them.
            XmlNode section = AcquireSection();
            if (sectPr.ParentNode != null)
                sectPr.ParentNode.RemoveChild(sectPr);
            section.AppendChild(sectPr);
        }

        /// <summary>Appends a block to its parent; in a section, before the section's own trailing w:sectPr, if it has one.</summary>
        private XmlNode InsertInSection(XmlNode section, XmlNode block)
        {
            // Only a wx:sect gets this treatment; any other parent simply appends.
            XmlNode last = section.LastChild;
            if (section.Name == "wx:sect" && last != null && last.Name == "w:sectPr")
                return section.InsertBefore(block, last);
            return section.AppendChild(block);
        }

        public void ResetHeadersAndFooters(XmlNode sectPr)
        {
            // Children are collected before removal, since removing while iterating ChildNodes
            // would skip nodes; w:titlePg goes too, so the first-page header shows only after
            // SetTitlePageProperty.
            List<XmlNode> remove = new List<XmlNode>();
            foreach (XmlNode child in sectPr.ChildNodes)
                if (child.Name == "w:hdr" || child.Name == "w:ftr" || child.Name == "w:titlePg")
                    remove.Add(child);
            foreach (XmlNode child in remove)
                sectPr.RemoveChild(child);
            foreach (string type in new[] { "odd", "even", "first" })
            {
                // Each of the three header and three footer slots gets one empty paragraph.
                AddHeader(sectPr, type).AppendChild(CreateElement("w:p"));
                AddFooter(sectPr, type).AppendChild(CreateElement("w:p"));
            }
        }

        public XmlNode AddHeader(XmlNode sectPr, string type)
        {
            return AddHeaderFooter(sectPr, "w:hdr", type);
        }

        public XmlNode AddFooter(XmlNode sectPr, string type)
        {
            return AddHeaderFooter(sectPr, "w:ftr", type);
        }

        private XmlNode AddHeaderFooter(XmlNode sectPr, string name, string type)
        {
            // Only the first header or footer with the same name and type is replaced.
            foreach (XmlNode child in sectPr.ChildNodes)
                if (child.Name == name && GetAttribute(child, "w:type") == type)
                {
                    sectPr.RemoveChild(child);
                    break;
                }
            XmlNode node = CreateElement(name);
            SetAttribute(node, "w:type", type);
            // The new node follows the last remaining header or footer, or opens the section
            // properties; after ResetHeadersAndFooters the order is hdr odd, ftr odd, hdr even,
            // ftr even, hdr first, ftr first.
            XmlNode after = null;
            foreach (XmlNode child in sectPr.ChildNodes)
                if (child.Name == "w:hdr" || child.Name == "w:ftr")
                    after = child;
            return after == null ? sectPr.PrependChild(node) : sectPr.InsertAfter(node, after);
        }

        /// <summary>
        /// Document-wide flag in w:docPr; calling it again adds nothing.
        /// </summary>
        public void SetBothHeadersProperty()
        {
            AcquireChild(AcquireDocPr(), "w:evenAndOddHeaders");
        }

        public void SetMirrorMarginsProperty()
        {
            AcquireChild(AcquireDocPr(), "w:mirrorMargins");
        }

        /// <summary>
        /// Per-section flag; AddElement places it by the w:sectPr order.
        /// </summary>
        public void SetTitlePageProperty(XmlNode sectPr)
        {
            AcquireChild(sectPr, "w:titlePg");
        }

        public void SetDocumentProperty(BuiltInDocumentProperty property)
        {
            // The property name is used as given after the o: prefix, so it must already be a
            // valid XML name.
            XmlNode props = AcquireChildBefore(mDoc.DocumentElement, "o:DocumentProperties", "o:CustomDocumentProperties", "w:fonts", "w:lists", "w:styles", "w:docPr", "w:body");
            AcquireChild(props, "o:" + property.Name).InnerText = property.Value;
        }

        public void SetCustomDocumentProperty(CustomDocumentProperty property)
        {
            XmlNode props = AcquireChildBefore(mDoc.DocumentElement, "o:CustomDocumentProperties", "w:fonts", "w:lists", "w:styles", "w:docPr", "w:body");
            // EncodeLocalName turns characters not allowed in names into escapes, so "My Prop"
            // becomes My_x0020_Prop.
            XmlNode node = AcquireChild(props, "o:" + XmlConvert.EncodeLocalName(property.Name));
            // The dt:dt attribute marks the value's type as string.
            XmlAttribute type = mDoc.CreateAttribute("dt", "dt", WordConsts.kDtNs);
            type.Value = "string";
            node.Attributes.Append(type);
            node.InnerText = property.Value;
        }

        public void SetDefaultFont(string fontName)
        {
            // A null or empty font name leaves the document unchanged.
            if (string.IsNullOrEmpty(fontName))
                return;
            XmlNode fonts = AcquireChildBefore(mDoc.DocumentElement, "w:fonts", "w:lists", "w:styles", "w:docPr", "w:body");
            // w:defaultFonts is made the first child of w:fonts.
            XmlNode defaults = LookupChild(fonts, "w:defaultFonts") ?? fonts.PrependChild(CreateElement("w:defaultFonts"));
            // The same font is set for all four script ranges.
            foreach (string a in new[] { "w:ascii", "w:fareast", "w:h-ansi", "w:cs" })
                SetAttribute(defaults, a, fontName);
        }
    }
}

/*
 * Computes each element's CSS values by gathering every matching declaration from the embedded
 * default sheet, the given sheets and the element's own attributes and style attribute. The
 * declarations are ranked, and the highest-ranked one per property wins. The result goes to
 * CssComputedStyle, which adds inheritance from the parent's style. GetStyle(XmlNode) walks up the
 * ancestors and caches one style per node, while the other entry points compute anew on each call;
 * the skip option drops local sources or strips background and positioning values.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.CssKit.CssDom;

namespace TELTATRO.CssKit
{
    /// <summary>The cascade of the default style sheet and a list of style sheets, for the print medium.</summary>
    public partial class CssComputedStylesheet
    {
        /// <summary>
        /// Loaded on first use and then shared by all instances.
        /// </summary>
        static CssStylesheet sDefault;
        static readonly string[] kPositioned = { "position", "top", "right", "bottom", "left", "float", "z-index" };
        /// <summary>
        /// Filled only by GetStyle(XmlNode); a node's style is returned as first computed for the
        /// life of this instance.
        /// </summary>
        readonly Dictionary<XmlNode, CssComputedStyle> mCache = new Dictionary<XmlNode, CssComputedStyle>();

        public CssComputedStylesheet(IEnumerable<CssStylesheet> stylesheets)
        {
            Stylesheets = stylesheets.ToList();
        }

        /// <summary>The style sheets in cascade order (later wins), without the default one.</summary>
        public IList<CssStylesheet> Stylesheets { get; }

        /// <summary>The embedded Default.css: the display and look of plain XHTML elements.</summary>
        public static CssStylesheet DefaultStylesheet
        {
            get
            {
                if (sDefault == null)
                {
                    using (Stream s = typeof(CssComputedStylesheet).Assembly.GetManifestResourceStream("TELTATRO.CssKit.Default.css"))
                        sDefault = new CssStylesheet(new StreamReader(s).ReadToEnd());
                }
                return sDefault;
            }
        }

        /// <summary>The computed style of <paramref name="element"/> inheriting from <paramref name="parent"/> (null: none).</summary>
        public CssComputedStyle GetStyle(XmlNode element, CssComputedStyle parent, CssSkipLocalStyle skip = CssSkipLocalStyle.No)
        {
            // Not cached: a new style is built on each call.
            return new CssComputedStyle(this, element, parent, Cascade(element, element, skip));
        }

        /// <summary>The computed style of <paramref name="element"/> inheriting along its ancestors; kept per node.</summary>
        public CssComputedStyle GetStyle(XmlNode element)
        {
            if (!mCache.TryGetValue(element, out CssComputedStyle style))
            {
                // The recursion stops at a non-element parent such as the document node; every
                // ancestor is computed and cached on the way up.
                XmlElement parent = element.ParentNode as XmlElement;
                style = GetStyle(element, parent == null ? null : GetStyle(parent));
                mCache[element] = style;
            }
            return style;
        }

        public CssInheritedStyle GetInheritedStyle(XmlNode node)
        {
            return new CssInheritedStyle(GetStyle(node));
        }

        /// <summary>The style of the rules matching <paramref name="element"/> and the local style of <paramref name="styleElement"/>, computed now; it inherits from the parent element's (cached) style, if any.</summary>
        public ICssStyle GetUncachedStyle(XmlNode element, XmlNode styleElement, CssSkipLocalStyle skip)
        {
            XmlElement parent = element.ParentNode as XmlElement;
            // Selectors are matched against element, while the attributes and style attribute come
            // from styleElement.
            return new CssComputedStyle(this, element, parent == null ? null : GetStyle(parent), Cascade(element, styleElement, skip));
        }

        Dictionary<string, string> Cascade(XmlNode element, XmlNode styleElement, CssSkipLocalStyle skip)
        {
            // rank: 0 default sheet, 1 attributes, 2 style sheets, 3 style attribute; +4 when !important
            var found = new List<(int rank, int specificity, int order, CssDeclaration declaration)>();
            List<CssStylesheet> sheets = new List<CssStylesheet> { DefaultStylesheet };
            sheets.AddRange(Stylesheets);
            int order = 0;
            for (int i = 0; i < sheets.Count; i++)
            {
                foreach (CssRule rule in sheets[i].Rules)
                {
                    order++;
                    // A rule applies with the highest specificity among its matching selectors,
                    // and -1 means none match. order counts rules across all sheets, so a later
                    // sheet wins a tie.
                    int specificity = rule.Selectors.Where(s => s.Matches(element)).Select(s => s.Specificity).DefaultIfEmpty(-1).Max();
                    if (specificity < 0)
                        continue;
                    foreach (CssDeclaration d in rule.Declarations)
                        found.Add(((i == 0 ? 0 : 2) + (d.Important && i > 0 ? 4 : 0), specificity, order, d));
                }
            }
            // The style attribute is skipped for every skip value except No and
            // BackgroundAndAbsolutelyPositioned; attributes are skipped only for
            // UserStyleAndAttributes and AllLocal.
            bool skipStyle = skip != CssSkipLocalStyle.No && skip != CssSkipLocalStyle.BackgroundAndAbsolutelyPositioned;
            bool skipAttributes = skip == CssSkipLocalStyle.UserStyleAndAttributes || skip == CssSkipLocalStyle.AllLocal;
            if (styleElement is XmlElement local)
            {
                if (!skipAttributes)
                {
                    foreach (CssDeclaration d in AttributeStyle(local))
                        found.Add((1, 0, 0, d));
                }
                if (!skipStyle && local.HasAttribute("style"))
                {
                    foreach (CssDeclaration d in CssStylesheet.ParseDeclarations(local.GetAttribute("style")))
                        found.Add((d.Important ? 7 : 3, 0, 0, d));
                }
            }
            Dictionary<string, string> values = new Dictionary<string, string>();
            // Declarations are sorted ascending and written in turn, so the highest-ranked one per
            // property is written last and wins. OrderBy is stable, so on a full tie the later
            // declaration in a rule wins. Example: "p {color:red}" (rank 2) loses to
            // style="color:blue" (rank 3), but red !important in a sheet (rank 6) beats it unless
            // the style is also !important (rank 7).
            foreach (var f in found.OrderBy(f => f.rank).ThenBy(f => f.specificity).ThenBy(f => f.order))
                values[f.declaration.Property] = f.declaration.Value;
            if (skip == CssSkipLocalStyle.BackgroundAndAbsolutelyPositioned)
            {
                // Removes background* and positioning values whatever their source, the default
                // sheet included.
                foreach (string key in values.Keys.Where(k => k.StartsWith("background") || kPositioned.Contains(k)).ToList())
                    values.Remove(key);
            }
            return values;
        }

        static IEnumerable<CssDeclaration> AttributeStyle(XmlElement e)
        {
            string[,] map = { { "dir", "direction" }, { "align", "text-align" }, { "valign", "vertical-align" }, { "width", "width" }, { "height", "height" }, { "bgcolor", "background-color" } };
            for (int i = 0; i < map.GetLength(0); i++)
            {
                if (e.HasAttribute(map[i, 0]))
                    yield return new CssDeclaration { Property = map[i, 1], Value = e.GetAttribute(map[i, 0]).Trim().ToLowerInvariant() };
            }
        }
    }
}

/*
 * Declares what a layout box exposes: its source node and style, and its place in the box tree
 * (parent, children, next box, nearest block and list item). It also gives the kind of box it is,
 * its width, margin and computed style. The interface adds no behaviour of its own.
 */
using System.Collections.Generic;
using System.Xml;
using TELTATRO.CssKit;
using TELTATRO.XmlTextApi;

namespace TELTATRO.XmlTextKit
{
    /// <summary>A box of the layout tree made from one node of a topic.</summary>
    public partial interface IBox : ITextApiBox
    {
        XmlNode SourceNode { get; }
        string SourceName { get; }
        CssDisplayType UsedDisplayType { get; }
        BoxStyle CachedStyle { get; }
        BoxLayout Layout { get; }
        IBox ParentBox { get; }
        IEnumerable<IBox> ChildBoxes { get; }
        int ChildBoxesCount { get; }
        IBox FirstVisibleChildBox { get; }
        IBox NextBox { get; }
        Box NearestBlockBox { get; }
        IBox NearestListItemIncludingSelf { get; }
        IBox ListItemPrefixSubbox { get; }
        bool IsVisible { get; }
        bool IsFloatingBox { get; }
        bool IsAbsolutePositionBox { get; }
        bool IsConsideredList { get; }
        float Width { get; }
        Margin ComputeMargin();
        CssComputedStyle GetStyle();
    }
}

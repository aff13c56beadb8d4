namespace TELTATRO.CssKit
{
    public enum CssDirection { Ltr, Rtl }

    public enum CssTextAlign { Left, Right, Center, Justify }

    public enum CssTextTransform { None, Capitalize, Uppercase }

    public enum CssCaptionSide { None, Top, Bottom }

    public enum CssPageBreak { Auto, Avoid }

    public enum CssListStyleType { None, Disc, Circle, Square, Decimal, LowerRoman, UpperRoman, LowerAlpha, UpperAlpha }

    public enum CssListStylePosition { Outside, Inside }

    public enum CssAutoNumberPosition { None, InsideBefore, InsideBeforeSpace, Start, End }

    public enum StylesheetType { Css }

    /// <summary>What of an element's own styling a style lookup leaves out.</summary>
    public enum CssSkipLocalStyle
    {
        No,
        Before,
        Exclude,
        EqualPriorityPlusBaseStyle,
        UserStyleAndAttributes,
        AllLocal,
        BackgroundAndAbsolutelyPositioned
    }

    /// <summary>The display types; the CSS name of each is its name in kebab case ("list-item", "torbetra-proxy-block").</summary>
    public enum CssDisplayType
    {
        Inline,
        None,
        Block,
        InlineBlock,
        ListItem,
        Table,
        InlineTable,
        TableRowGroup,
        TableHeaderGroup,
        TableFooterGroup,
        TableRow,
        TableColumnGroup,
        TableColumn,
        TableCell,
        TableCaption,
        Image,
        InlineImage,
        InlineEquation,
        Replaced,
        Header,
        Footer,
        TorbeTraProxy,
        TorbeTraProxyBlock,
        TorbeTraPopupBody,
        TorbeTraSlideshow,
        TorbeTraHorizontalLine,
        TorbeTraConceptLinkPopup,
        TorbeTraConceptTerm,
        TorbeTraConceptLink,
        TorbeTraKeywordLink,
        TorbeTraRelatedTopicPopup,
        TorbeTraShortcut,
        TorbeTraExpandingBodyInline,
        TorbeTraFootnoteBody,
        TorbeTraVariable
    }

    /// <summary>Top, right, bottom and left of a box edge, in the unit of whoever fills it.</summary>
    public partial struct Margin
    {
        public float Top, Right, Bottom, Left;

        public Margin(float top, float right, float bottom, float left)
        {
            Top = top;
            Right = right;
            Bottom = bottom;
            Left = left;
        }
    }
}

using TELTATRO.CssKit;

namespace TELTATRO.XmlTextKit
{
    /// <summary>The computed style a box keeps.</summary>
    public partial class BoxStyle : CssInheritedStyle
    {
        public BoxStyle(ICssStyle style) : base(style)
        {
        }

        /// <summary>The table cell whose style this is.</summary>
        internal TableCellBlockBox Cell;

        /// <summary>A table cell gives its laid-out width, the sum of its columns.</summary>
        public override float WidthPixels => Cell != null ? Cell.Width : base.WidthPixels;
    }
}

using TELTATRO.CssKit;

namespace TELTATRO.XmlTextKit
{
    /// <summary>The computed style a box keeps.</summary>
    public partial class BoxStyle : CssInheritedStyle
    {
        public BoxStyle(ICssStyle style) : base(style)
        {
        }
    }
}

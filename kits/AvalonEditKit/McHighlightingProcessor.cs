namespace TELTATRO.AvalonEditKit.Highlighting
{
    /// <summary>Names the kind of syntax highlighting a compiler applies.</summary>
    public partial class McHighlightingProcessor
    {
        public enum HighlightingType
        {
            Math
        }
    }
}

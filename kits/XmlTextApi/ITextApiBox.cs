using System.Xml;

namespace TELTATRO.XmlTextApi
{
    /// <summary>A box as the text API sees it: the XML node it was made from.</summary>
    public partial interface ITextApiBox
    {
        XmlNode SourceElement { get; }
    }
}

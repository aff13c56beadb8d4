namespace TELTATRO.XmlFormatKit.TorbeTraTeXExtension
{
    /// <summary>Marks the TeX equation extension namespace.</summary>
    public static partial class TorbeTraTeXExtensionInfo
    {
    }
}

namespace TELTATRO.XmlFormatKit.TorbeTraMathExtension
{
    /// <summary>Marks the equation extension namespace.</summary>
    public static partial class TorbeTraMathExtensionInfo
    {
    }
}

namespace TELTATRO.XmlFormatKit.MathMLExtension
{
    /// <summary>Marks the MathML extension namespace.</summary>
    public static partial class MathMLExtensionInfo
    {
    }
}

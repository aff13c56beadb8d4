/*
 * Holds the element names and the six namespace URIs that MsWordDocument binds to prefixes, an
 * enumeration of output formats, and two name-value classes that carry document properties into
 * SetDocumentProperty and SetCustomDocumentProperty.
 */
namespace TELTATRO.MsWordKit
{
    /// <summary>Names of WordprocessingML 2003 elements and attributes.</summary>
    public static partial class WordConsts
    {
        public const string kStyleId = "w:styleId";
        public const string kAMLTag_Content = "aml:content";
        public const string kPProperties = "w:pPr";
        public const string kPStyle = "w:pStyle";
        public const string kWOrdVal = "w:val";
        public const string kParaNode = "w:p";
        public const string kSpacingNode = "w:spacing";
        public const string kSpacingBefore = "w:before";
        public const string kSpacingAfter = "w:after";
        /// <summary>
        /// Besides the w prefix, this is the namespace CreateElement falls back to for names
        /// without a prefix.
        /// </summary>
        public const string kWordNs = "http://schemas.microsoft.com/office/word/2003/wordml";
        public const string kAuxNs = "http://schemas.microsoft.com/office/word/2003/auxHint";
        public const string kAmlNs = "http://schemas.microsoft.com/aml/2001/core";
        public const string kOfficeNs = "urn:schemas-microsoft-com:office:office";
        public const string kVmlNs = "urn:schemas-microsoft-com:vml";
        /// <summary>
        /// Bound to the dt prefix for the type attribute on custom document properties.
        /// </summary>
        public const string kDtNs = "uuid:C2F41010-65B3-11d1-A29F-00AA00C14882";
    }

    /// <summary>File formats Word saves to.</summary>
    public enum MsWordFileFormat
    {
        Doc97,
        Docx,
        PDF,
        XPS
    }

    /// <summary>A built-in document property (o:DocumentProperties), such as Title or Author.</summary>
    public partial class BuiltInDocumentProperty
    {
        /// <summary>
        /// Written as the local name after o: without encoding.
        /// </summary>
        public string Name { get; set; }
        public string Value { get; set; }

        public BuiltInDocumentProperty(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }

    /// <summary>A custom document property (o:CustomDocumentProperties), kept as a string.</summary>
    public partial class CustomDocumentProperty
    {
        /// <summary>
        /// Encoded with XmlConvert.EncodeLocalName before it becomes an element name.
        /// </summary>
        public string Name { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// Stores both strings as given, with no conversion or checks.
        /// </summary>
        public static CustomDocumentProperty FromString(string name, string value)
        {
            return new CustomDocumentProperty { Name = name, Value = value };
        }
    }
}

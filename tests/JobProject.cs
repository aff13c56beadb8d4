using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.CatapultBuild;
using TELTATRO.CatapultCompilerMsWordKit;

namespace TELTATRO.Tests
{
    /// <summary>
    /// A small project written to a temp folder and built through the call CatapultBuild makes.
    /// Files given by the test replace the defaults: a project with one target "Word" writing
    /// Out.xml from Toc/Main.xml, one topic Content/A.htm and an empty stylesheet.
    /// </summary>
    public class JobProject
    {
        public const string kWordNs = "http://schemas.microsoft.com/office/word/2003/wordml";

        public readonly Dictionary<string, string> Files = new Dictionary<string, string>
        {
            ["Project.xml"] = "<CatapultProject MasterStylesheet=\"Content/Styles.css\"><Target File=\"Targets/Word.xml\"/></CatapultProject>",
            ["Targets/Word.xml"] = Target(""),
            ["Toc/Main.xml"] = "<CatapultToc><TocEntry Title=\"A\" Link=\"Content/A.htm\"/></CatapultToc>",
            ["Content/Styles.css"] = ""
        };
        public string Folder;
        public MsWordTargetCompiler Compiler;
        public string OutputPath;
        public XmlDocument Doc;
        public XmlNamespaceManager Ns;

        /// <summary>A target element with extra attributes and children.</summary>
        public static string Target(string attributes, string children = "")
        {
            return "<CatapultTarget Name=\"Word\" OutputFile=\"Out.xml\" MasterToc=\"Toc/Main.xml\" " + attributes + ">" + children + "</CatapultTarget>";
        }

        /// <summary>An XHTML topic with the TorbeTra namespace around the given body.</summary>
        public static string Topic(string body, string head = "")
        {
            return "<html xmlns:TorbeTra=\"http://www.teltatro.com/TorbeTra\"><head><title>T</title>" + head + "</head><body>" + body + "</body></html>";
        }

        public JobProject(string topicBody = null)
        {
            if (topicBody != null)
                Files["Content/A.htm"] = Topic(topicBody);
        }

        /// <summary>Writes the files and builds; the Word XML of the output is loaded into Doc.</summary>
        public JobProject Build()
        {
            Folder = Path.Combine(Path.GetTempPath(), "JobProject", Path.GetRandomFileName());
            foreach (var f in Files)
            {
                string path = Path.Combine(Folder, f.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, f.Value);
            }
            Compiler = Program.CreateCompiler(Path.Combine(Folder, "Project.xml"), "Word");
            OutputPath = Compiler.Compile().ToFileSystemPath();
            if (OutputPath.EndsWith(".xml"))
                Doc = Load(OutputPath);
            return this;
        }

        public XmlDocument Load(string path)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            Ns = new XmlNamespaceManager(doc.NameTable);
            Ns.AddNamespace("w", kWordNs);
            Ns.AddNamespace("wx", "http://schemas.microsoft.com/office/word/2003/auxHint");
            Ns.AddNamespace("aml", "http://schemas.microsoft.com/aml/2001/core");
            Ns.AddNamespace("o", "urn:schemas-microsoft-com:office:office");
            return doc;
        }

        public List<XmlNode> Nodes(string xpath)
        {
            return Doc.SelectNodes(xpath, Ns).Cast<XmlNode>().ToList();
        }

        /// <summary>The log lines of the build that hold the given error id.</summary>
        public List<string> Logged(int errorId)
        {
            return Compiler.Log.Where(l => l.Contains(errorId.ToString())).ToList();
        }
    }
}

// A stand-in for Microsoft Word: it implements IMsWordWrapper by handing documents to LibreOffice
// (soffice --headless --convert-to doc|docx|pdf). Word counts as installed when soffice is on the PATH;
// no XPS writer is there, so the XPS add-in is never installed.
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.CommonInterfacesKit;
using TELTATRO.CoreKit;
using TELTATRO.MsWordKit;

namespace TELTATRO.MsWordWrapper
{
    public partial class WordStandIn : IMsWordWrapper
    {
        private string mCurrentFile;

        private static string FindSoffice()
        {
            foreach (string folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                string path = Path.Combine(folder, "soffice");
                if (folder.Length > 0 && File.Exists(path))
                    return path;
            }
            return null;
        }

        public bool IsMinimumWordMLVersionInstalled(string minVersion)
        {
            return FindSoffice() != null;
        }

        public bool IsMinimumDocxVersionInstalled(string minVersion)
        {
            return FindSoffice() != null;
        }

        public bool IsPdfAddInInstalled()
        {
            return FindSoffice() != null;
        }

        public bool IsXpsAddInInstalled()
        {
            return false;
        }

        public void OpenCurrentDocument(IUrl file)
        {
            mCurrentFile = file.ToFileSystemPath();
        }

        /// <summary>Converts the opened document (Word XML is copied as .xml, so that LibreOffice picks its filter) into <paramref name="file"/>.</summary>
        public void SaveCurrentDocumentAs(IUrl file, MsWordFileFormat format)
        {
            string soffice = FindSoffice();
            if (soffice == null || format == MsWordFileFormat.XPS)
                throw new InvalidOperationException("Microsoft Word (LibreOffice) cannot save this format.");
            string extension = format == MsWordFileFormat.Doc97 ? "doc" : format == MsWordFileFormat.Docx ? "docx" : "pdf";
            string work = Path.Combine(Path.GetTempPath(), "wordstandin-" + Guid.NewGuid().ToString("N"));
            string target = file.ToFileSystemPath();
            string outDir = Path.GetDirectoryName(Path.GetFullPath(target));
            Directory.CreateDirectory(work);
            try
            {
                string name = Path.GetFileNameWithoutExtension(mCurrentFile);
                bool isXml = File.ReadAllText(mCurrentFile).TrimStart('\uFEFF', ' ', '\r', '\n').StartsWith("<");
                string source = Path.Combine(work, name + (isXml ? ".xml" : Path.GetExtension(mCurrentFile)));
                if (isXml)
                    WriteForLibreOffice(mCurrentFile, source);
                else
                    File.Copy(mCurrentFile, source);
                ProcessStartInfo info = new ProcessStartInfo(soffice, string.Format(
                    "-env:UserInstallation=file://{0}/profile --headless --convert-to {1} --outdir \"{2}\" \"{3}\"", work, extension, outDir, source));
                info.UseShellExecute = false;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                string result = Path.Combine(outDir, name + "." + extension);
                File.Delete(result);
                using (Process process = Process.Start(info))
                {
                    string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (!File.Exists(result))
                        throw new IOException("LibreOffice did not convert the document: " + output.Trim());
                    if (result != Path.GetFullPath(target))
                    {
                        File.Delete(target);
                        File.Move(result, target);
                    }
                }
            }
            finally
            {
                Directory.Delete(work, true);
            }
        }

        /// <summary>
        /// Writes what Word reads and LibreOffice's WordprocessingML 2003 import does not, in the form LibreOffice reads:
        /// horizontal merges (w:hmerge) as w:gridSpan, the bookmark of a PAGEREF field before its switches, and
        /// tracked insertions and deletions as underlined and struck runs, as Word prints them with markup.
        /// </summary>
        private static void WriteForLibreOffice(string from, string to)
        {
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(from);
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("w", WordConsts.kWordNs);
            foreach (XmlElement start in doc.SelectNodes("//w:tc[w:tcPr/w:hmerge/@w:val='restart']", ns))
            {
                int span = 1;
                for (XmlNode next = start.NextSibling; next != null && next.SelectSingleNode("w:tcPr/w:hmerge[not(@w:val='restart')]", ns) != null; next = start.NextSibling)
                {
                    start.ParentNode.RemoveChild(next);
                    span++;
                }
                XmlNode hmerge = start.SelectSingleNode("w:tcPr/w:hmerge", ns);
                XmlElement gridSpan = doc.CreateElement("w", "gridSpan", WordConsts.kWordNs);
                gridSpan.SetAttribute("val", WordConsts.kWordNs, span.ToString());
                hmerge.ParentNode.ReplaceChild(gridSpan, hmerge);
            }
            ns.AddNamespace("aml", WordConsts.kAmlNs);
            foreach (XmlElement revision in doc.SelectNodes("//aml:annotation[@w:type='Word.Insertion' or @w:type='Word.Deletion']", ns))
            {
                bool deleted = revision.GetAttribute("type", WordConsts.kWordNs) == "Word.Deletion";
                foreach (XmlElement run in revision.SelectNodes("aml:content/w:r", ns))
                {
                    XmlNode rPr = run.SelectSingleNode("w:rPr", ns) ?? run.PrependChild(doc.CreateElement("w", "rPr", WordConsts.kWordNs));
                    XmlElement mark = doc.CreateElement("w", deleted ? "strike" : "u", WordConsts.kWordNs);
                    mark.SetAttribute("val", WordConsts.kWordNs, deleted ? "on" : "single");
                    rPr.AppendChild(mark);
                    foreach (XmlElement delText in run.SelectNodes("w:delText", ns))
                    {
                        XmlElement t = doc.CreateElement("w", "t", WordConsts.kWordNs);
                        t.InnerText = delText.InnerText;
                        run.ReplaceChild(t, delText);
                    }
                }
                foreach (XmlNode child in revision.SelectNodes("aml:content/node()", ns))
                    revision.ParentNode.InsertBefore(child, revision);
                revision.ParentNode.RemoveChild(revision);
            }
            Regex pageRef = new Regex(@"^\s*PAGEREF\s+(\S+).*$", RegexOptions.Singleline);
            foreach (XmlNode instr in doc.SelectNodes("//w:fldSimple/@w:instr | //w:instrText/text()", ns))
                instr.Value = pageRef.Replace(instr.Value, " PAGEREF $1 \\* MERGEFORMAT ");
            doc.Save(to);
        }

        /// <summary>
        /// Does nothing in this stub, whatever saveChanges says. Unlike this, Word's
        /// Application.Quit closes Word and saves or discards open documents as told.
        /// </summary>
        public void Quit(bool saveChanges)
        {
        }
    }
}

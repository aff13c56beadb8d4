/*
 * Keeps a path or URL as three parts: a lower-cased scheme, a '/'-separated path and a fragment
 * that includes its '#'. Names, folders and relative or absolute forms are all derived from those
 * parts. Parse splits the text; for schemeless, file: and resources: values it also converts
 * backslashes, unescapes file: paths and runs Normalize to drop '.' and empty segments and to fold
 * '..'. Resolve and ToRelative treat their argument as a folder by adding a trailing '/', so
 * callers pass ToFolder() of a file's url. Equality and hashing share one key in which file: and
 * no scheme are the same, and UrlList's Contains and Remove rely on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TELTATRO.CoreKit
{
    public enum UrlParseOptions
    {
        None,
        Basic,
        Default
    }

    /// <summary>A file path or URL: scheme, path and fragment. Equal by value.</summary>
    public partial interface IUrl
    {
        string PlainPath { get; }
        string Fragment { get; }
        string PlainFragment { get; }
        string Name { get; }
        string NameWithoutExtension { get; }
        string Extension { get; }
        string GetFileName();
        string GetFileNameAndExtension();
        bool HasExtensionIn(string extensions);
        bool DoesFileExist();
        string ToFileSystemPath();
        IUrl ToFolder();
        IUrl ToPathOnly();
        IUrl ToRelative(IUrl baseUrl);
        IUrl AddFile(string fileName);
        IUrl AddFile(string fileName, string extension);
        IUrl AddFolder(string folderName);
        Url ToUrl();
    }

    /// <summary>
    /// A parsed path or URL. A folder's path ends with '/'; every url given as a folder or base
    /// is taken as a folder. `resources:` names the program's resources folder.
    /// </summary>
    public partial class Url : IUrl
    {
        /// <summary>
        /// Two or more chars are needed before the colon, so a drive letter such as "C:" is not
        /// taken as a scheme.
        /// </summary>
        private static readonly Regex kSchemeRegex = new Regex("^([A-Za-z][A-Za-z0-9+.-]+):");
        private const string kResources = "resources";

        private string mScheme = "";
        private string mPath = "";
        private string mFragment = "";

        public Url(string url) : this(url, UrlParseOptions.Default, UriKind.RelativeOrAbsolute)
        {
        }

        public Url(string url, UrlParseOptions options) : this(url, options, UriKind.RelativeOrAbsolute)
        {
        }

        public Url(string url, UrlParseOptions options, UriKind kind)
        {
            Parse(url ?? "");
        }

        public Url(IUrl other)
        {
            // The argument must be a Url; any other IUrl fails the cast.
            Url o = (Url)other;
            mScheme = o.mScheme;
            mPath = o.mPath;
            mFragment = o.mFragment;
        }

        /// <summary>
        /// relativePath is parsed alone and then joined to folder, unless it is absolute or
        /// fragment-only; folder is always treated as a folder.
        /// </summary>
        public Url(IUrl folder, string relativePath) : this(relativePath)
        {
            Resolve(folder);
        }

        public Url(string baseUrl, string relativeUrl) : this(relativeUrl)
        {
            Resolve(new Url(baseUrl));
        }

        public string Scheme => mScheme;

        public string PlainPath => mPath;

        public string Fragment
        {
            get { return mFragment; }
            // Stored with its leading '#': "top" and "#top" both become "#top", while null, "" and
            // "#" clear it.
            set { mFragment = string.IsNullOrEmpty(value) || value == "#" ? "" : value[0] == '#' ? value : "#" + value; }
        }

        public string PlainFragment
        {
            get { return mFragment.Length > 0 ? mFragment.Substring(1) : ""; }
            set { Fragment = value; }
        }

        public string Name => GetFileNameAndExtension();

        public string NameWithoutExtension => GetFileName();

        public string Extension
        {
            get
            {
                string name = GetFileNameAndExtension();
                int dot = name.LastIndexOf('.');
                // Taken after the last '.' of the last segment: "a.tar.gz" gives "gz", and a
                // folder path ending in '/' gives "".
                return dot < 0 ? "" : name.Substring(dot + 1);
            }
            set
            {
                // The leading '.' is optional; an empty value removes the extension and keeps the
                // name.
                string ext = (value ?? "").TrimStart('.');
                SetFileNameAndExtension(GetFileName() + (ext.Length > 0 ? "." + ext : ""));
            }
        }

        public bool IsEmpty => mScheme.Length == 0 && mPath.Length == 0 && mFragment.Length == 0;

        public bool IsAnchorName => mScheme.Length == 0 && mPath.Length == 0 && mFragment.Length > 0;

        public bool IsHttp => mScheme == "http" || mScheme == "https";

        /// <summary>
        /// A url is absolute when it has a scheme, a leading '/', or a drive such as "C:/"; such
        /// paths are never joined to a base.
        /// </summary>
        private bool IsAbsolute => mScheme.Length > 0 || mPath.StartsWith("/") || Regex.IsMatch(mPath, "^[A-Za-z]:/");

        private bool IsFileLike => mScheme.Length == 0 || mScheme == "file" || mScheme == kResources;

        /// <summary>
        /// A file: url has the same key as a schemeless one with the same path and fragment; paths
        /// compare case-sensitively.
        /// </summary>
        private string Key => (mScheme == "file" ? "" : mScheme) + "|" + mPath + mFragment;

        public string GetFileNameAndExtension()
        {
            return mPath.Substring(mPath.LastIndexOf('/') + 1);
        }

        public string GetFileName()
        {
            string name = GetFileNameAndExtension();
            int dot = name.LastIndexOf('.');
            return dot < 0 ? name : name.Substring(0, dot);
        }

        public void SetFileNameAndExtension(string nameAndExtension)
        {
            mPath = mPath.Substring(0, mPath.LastIndexOf('/') + 1) + nameAndExtension;
        }

        public void SetFileName(string name)
        {
            string ext = Extension;
            SetFileNameAndExtension(name + (ext.Length > 0 ? "." + ext : ""));
        }

        public bool HasExtensionIn(string extensions)
        {
            string ext = Extension;
            // Extensions are ';'-separated, with or without dots, and match case-insensitively:
            // "htm;.html" accepts "a.HTML". An empty entry, as in "htm;", matches a name with no
            // extension.
            return (extensions ?? "").Split(';').Any(e => e.Trim().TrimStart('.').Equals(ext, StringComparison.OrdinalIgnoreCase));
        }

        public bool DoesFileExist()
        {
            return IsFileLike && mPath.Length > 0 && File.Exists(ToFileSystemPath());
        }

        public string ToFileSystemPath()
        {
            if (!IsFileLike)
            {
                // Non-file schemes such as http come back as the url text without its fragment,
                // not as a local path.
                return ToPathOnly().ToString();
            }
            string path = mPath;
            if (mScheme == kResources)
            {
                // resources: paths are rooted at the program's base directory followed by
                // "resources/".
                path = AppDomain.CurrentDomain.BaseDirectory.Replace('\\', '/').TrimEnd('/') + "/resources/" + path.TrimStart('/');
            }
            if (Regex.IsMatch(path, "^/[A-Za-z]:/"))
            {
                path = path.Substring(1);
            }
            return path.Replace('/', Path.DirectorySeparatorChar);
        }

        public IUrl ToFolder()
        {
            Url folder = new Url(this);
            // Keeps everything up to the last '/', so "docs/a.htm#x" becomes "docs/", and a name
            // with no '/' becomes empty.
            folder.mPath = mPath.Substring(0, mPath.LastIndexOf('/') + 1);
            folder.mFragment = "";
            return folder;
        }

        public IUrl ToPathOnly()
        {
            return new Url(this) { mFragment = "" };
        }

        public Url ToAbsolute(IUrl baseFolder)
        {
            Url result = new Url(this);
            result.Resolve(baseFolder);
            return result;
        }

        public IUrl ToResolved(IUrl baseUrl, IUrl sourceUrl)
        {
            // A bare "#id" points into the source document, so the result takes the source's
            // scheme and path with this fragment.
            if (IsAnchorName && sourceUrl != null)
            {
                return new Url(sourceUrl) { Fragment = mFragment };
            }
            // Other relative paths resolve against the source's folder, or against baseUrl when
            // there is no source; baseUrl is used as is, as a folder.
            return ToAbsolute(sourceUrl != null ? sourceUrl.ToFolder() : baseUrl);
        }

        public IUrl ToRelative(IUrl baseUrl)
        {
            Url result = new Url(this);
            Url b = (Url)baseUrl;
            // The url is returned unchanged unless both are absolute and share a scheme, with
            // file: and none counting as the same.
            if (b == null || !IsAbsolute || !b.IsAbsolute || (mScheme == "file" ? "" : mScheme) != (b.mScheme == "file" ? "" : b.mScheme))
            {
                return result;
            }
            string[] from = FolderPath(b).TrimEnd('/').Split('/');
            string[] to = mPath.Split('/');
            int common = 0;
            // The last segment of this path is the file name and never counts as common. Example:
            // "/a/b/c.htm" against "/a/d/" gives from = "", "a", "d" and to = "", "a", "b",
            // "c.htm"; two segments match, which yields "../b/c.htm" with the fragment kept and
            // the scheme dropped.
            while (common < from.Length && common < to.Length - 1 && from[common] == to[common])
            {
                common++;
            }
            result.mScheme = "";
            result.mPath = string.Concat(Enumerable.Repeat("../", from.Length - common)) + string.Join("/", to.Skip(common));
            return result;
        }

        public void MakeRelative(IUrl baseFolder)
        {
            Url rel = (Url)ToRelative(baseFolder);
            mScheme = rel.mScheme;
            // The fragment is left as it was.
            mPath = rel.mPath;
        }

        public IUrl AddFile(string fileName)
        {
            // The joined text is parsed as a plain path, so a '#' in fileName becomes the fragment
            // and this url's fragment is not carried over; the scheme is copied afterwards.
            return new Url(FolderPath(this) + fileName) { mScheme = mScheme };
        }

        public IUrl AddFile(string fileName, string extension)
        {
            return AddFile(fileName + "." + extension.TrimStart('.'));
        }

        public IUrl AddFolder(string folderName)
        {
            return AddFile(folderName.TrimEnd('/') + "/");
        }

        public Url ToUrl()
        {
            return new Url(this);
        }

        public Url Clone()
        {
            return new Url(this);
        }

        public static string ToSafeFilename(string name)
        {
            // Control chars and \ / : * ? " < > | # % each become '_', so "a/b#c" gives "a_b_c".
            return new string((name ?? "").Select(c => c < ' ' || "\\/:*?\"<>|#%".IndexOf(c) >= 0 ? '_' : c).ToArray());
        }

        public override string ToString()
        {
            string scheme = mScheme.Length == 0 ? "" : mScheme + (mScheme == "file" ? "://" : ":");
            return scheme + mPath + mFragment;
        }

        public override bool Equals(object obj)
        {
            return obj is Url other && other.Key == Key;
        }

        public override int GetHashCode()
        {
            return Key.GetHashCode();
        }

        private static string FolderPath(Url url)
        {
            return url.mPath.Length == 0 || url.mPath.EndsWith("/") ? url.mPath : url.mPath + "/";
        }

        private void Resolve(IUrl folder)
        {
            Url f = (Url)folder;
            // Absolute and empty paths are left alone, so a fragment-only url stays an anchor.
            // Example: "../img/x.png" against "C:/docs/" normalizes "C:/docs/../img/x.png" to
            // "C:/img/x.png".
            if (f == null || IsAbsolute || mPath.Length == 0)
            {
                return;
            }
            // The folder's scheme is taken, so a relative path under a resources: folder stays a
            // resources: url.
            mScheme = f.mScheme;
            mPath = Normalize(FolderPath(f) + mPath);
        }

        private void Parse(string text)
        {
            // The fragment is split off first, so a '#' in it never reaches the scheme match or
            // the path.
            int hash = text.IndexOf('#');
            if (hash >= 0)
            {
                Fragment = text.Substring(hash);
                text = text.Substring(0, hash);
            }
            Match m = kSchemeRegex.Match(text);
            if (m.Success)
            {
                mScheme = m.Groups[1].Value.ToLowerInvariant();
                text = text.Substring(m.Length);
            }
            // Other schemes keep the rest of the text verbatim, with no separator change,
            // unescaping or normalizing.
            if (!IsFileLike)
            {
                mPath = text;
                return;
            }
            text = text.Replace('\\', '/');
            if (mScheme == "file")
            {
                // Drops "//" or "//localhost" before the first path '/' and decodes %-escapes,
                // which leaves "/C:/..." for a Windows drive.
                text = Uri.UnescapeDataString(Regex.Replace(text, "^//(localhost)?(?=/)", ""));
            }
            mPath = Normalize(text);
        }

        private static string Normalize(string path)
        {
            // Drops "." and empty inner segments, so "a//b" becomes "a/b", but keeps a leading
            // empty segment for a root '/' and a trailing one for a folder.
            List<string> parts = new List<string>();
            string[] segments = path.Split('/');
            for (int i = 0; i < segments.Length; i++)
            {
                string s = segments[i];
                bool last = i == segments.Length - 1;
                // When "." is the last segment, an empty one is added so the path still ends in
                // '/': "a/." gives "a/".
                if (s == "." || (s.Length == 0 && i > 0 && !last))
                {
                    if (last)
                    {
                        parts.Add("");
                    }
                    continue;
                }
                // ".." removes the previous real segment; at the start, after the root or after
                // another "..", it is kept. Example: "a/b/../c/" gives "a/c/", and "../x" stays
                // "../x".
                if (s == ".." && parts.Count > 0 && parts[parts.Count - 1] != ".." && parts[parts.Count - 1].Length > 0)
                {
                    parts.RemoveAt(parts.Count - 1);
                    if (last)
                    {
                        parts.Add("");
                    }
                    continue;
                }
                parts.Add(s);
            }
            return string.Join("/", parts);
        }
    }

    public partial class UrlList : List<IUrl>
    {
        public void AddUnique(IUrl url)
        {
            // Contains uses Url.Equals, so a file: url and the same plain path count as one entry.
            if (!Contains(url))
            {
                Add(url);
            }
        }

        public void RemoveUrls(IEnumerable<IUrl> urls)
        {
            // The input is copied first, so the list itself can be passed; Remove drops only the
            // first equal entry.
            foreach (IUrl url in urls.ToList())
            {
                Remove(url);
            }
        }
    }
}

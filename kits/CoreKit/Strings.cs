/*
 * Small string and threading helpers. StringList turns newline- or semicolon-separated text into a
 * list, and StringManager hands back the text it is given. StringHelpers and BidiHelpers test and
 * reshape single strings, StringSorter compares by a language's collation, and ThreadUtilities
 * runs work on a single-threaded-apartment thread. The classes share no state with one another.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace TELTATRO.CoreKit
{
    /// <summary>A list of strings read from text; the kind char 'N' splits lines, 'K' a ';' keyword list.</summary>
    public partial class StringList : List<string>
    {
        public StringList()
        {
        }

        /// <summary>
        /// Any kind other than 'N' is read as a ';' list with trimmed items; 'N' items are not
        /// trimmed, so a line of spaces counts as non-empty. Example: "a; ;b" with kind 'K' gives
        /// a, "", b, and without keepEmpty only a and b. Null text yields one empty item, which
        /// only keepEmpty keeps.
        /// </summary>
        public StringList(string text, char kind, bool keepEmpty)
        {
            // CRLF is folded to LF first so a Windows line break splits once instead of leaving an
            // empty item between '\r' and '\n'; a lone '\r' still splits.
            string[] items = kind == 'N'
                ? (text ?? "").Replace("\r\n", "\n").Split('\n', '\r')
                : (text ?? "").Split(';').Select(s => s.Trim()).ToArray();
            AddRange(keepEmpty ? items : items.Where(s => s.Length > 0));
        }

        public void AddUnique(string s)
        {
            // The check is linear and case-sensitive.
            if (!Contains(s))
            {
                Add(s);
            }
        }
    }

    /// <summary>Localized strings. The program has no localization table, so the given text is the text.</summary>
    public abstract partial class StringManager
    {
        public static string Get(Type type, int id, string s)
        {
            // Every overload returns s as given; type, id and langs play no part.
            return s;
        }

        public static string Get(StringList langs, Type type, int id, string s)
        {
            return s;
        }

        public static string GetSL(Type type, int id, string s)
        {
            return s;
        }
    }

    public static partial class SharedStrings
    {
        public const string ExternalImageSkipped = "The external image could not be loaded and is skipped: {0}";
        public const string Compiler = "Compiler";
    }

    public static partial class StringHelpers
    {
        public static string TruncateToLength(string s, int maxLength)
        {
            // Null passes through; when s is longer, maxLength must not be negative, since
            // Substring then throws.
            return s == null || s.Length <= maxLength ? s : s.Substring(0, maxLength);
        }

        public static string CapitalizeAllWords(string s)
        {
            char[] chars = (s ?? "").ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                // Only a letter at the start or after whitespace is upper-cased, in the current
                // culture; other letters keep their case, so "hello (wORLD) x" becomes "Hello
                // (wORLD) X".
                if (char.IsLetter(chars[i]) && (i == 0 || char.IsWhiteSpace(chars[i - 1])))
                {
                    chars[i] = char.ToUpper(chars[i], CultureInfo.CurrentCulture);
                }
            }
            return new string(chars);
        }

        public static bool EqualsIgnoreCase(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static T TryGetAt<T>(this IList<T> list, int index, T defaultValue)
        {
            // Returns defaultValue for a null list or an index outside 0..Count-1 instead of
            // throwing.
            return list != null && index >= 0 && index < list.Count ? list[index] : defaultValue;
        }
    }

    public static partial class BidiHelpers
    {
        /// <summary>True when the text holds a Hebrew, Arabic or other right-to-left letter.</summary>
        public static bool HasRTL(string text)
        {
            // Null or empty text is false; otherwise any one char in the three ranges is enough.
            return (text ?? "").Any(c => (c >= '\u0590' && c <= '\u08FF') || (c >= '\uFB1D' && c <= '\uFDFF') || (c >= '\uFE70' && c <= '\uFEFF'));
        }
    }

    /// <summary>Compares strings by the sort rules of a language.</summary>
    public partial class StringSorter : IComparer<string>
    {
        private readonly CompareInfo mCompareInfo;
        private readonly CompareOptions mOptions;

        public StringSorter(string language, CompareOptions options)
        {
            CultureInfo culture;
            try
            {
                // A null or empty language uses invariant ordering; an unknown name throws
                // CultureNotFoundException, which is caught below and also falls back to
                // invariant.
                culture = string.IsNullOrEmpty(language) ? CultureInfo.InvariantCulture : new CultureInfo(language);
            }
            catch (CultureNotFoundException)
            {
                culture = CultureInfo.InvariantCulture;
            }
            mCompareInfo = culture.CompareInfo;
            mOptions = options;
        }

        public int Compare(string x, string y)
        {
            return mCompareInfo.Compare(x, y, mOptions);
        }
    }

    public static partial class ThreadUtilities
    {
        /// <summary>Runs the action on a new STA thread, waits for it and rethrows its exception.</summary>
        public static void ExecuteActionOnSTAThread(Action action)
        {
            Exception error = null;
            // The action's exception is caught inside the thread, since one escaping a thread
            // would not reach this caller, and it is thrown here once Join has returned.
            Thread thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
            {
                throw error;
            }
        }
    }
}

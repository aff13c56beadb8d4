/*
 * Loads an optional Word wrapper assembly from the program's base folder and reads machine
 * settings from the appSettings of the configuration file. The loader reflects over the assembly
 * for a concrete type implementing IMsWordWrapper and creates one instance of it. The settings
 * reader parses the configuration file as XML on each access.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using TELTATRO.CommonInterfacesKit;

namespace TELTATRO.AppKit
{
    /// <summary>Loads optional components of the program from its folder.</summary>
    public static partial class AppComponentLoader
    {
        public const string kMsWordWrapperAssembly = "MsWordWrapper";

        public static IMsWordWrapper TryLoadMsWordWrapper(bool dontUseWord)
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, kMsWordWrapperAssembly + ".dll");
                if (!File.Exists(path))
                    return null;
                Assembly assembly = Assembly.LoadFrom(path);
                // Takes the first concrete IMsWordWrapper implementation in the assembly's type
                // order. Abstract types and interfaces are skipped because Activator cannot create
                // them.
                Type type = assembly.GetTypes().FirstOrDefault(t => typeof(IMsWordWrapper).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface);
                return type == null ? null : (IMsWordWrapper)Activator.CreateInstance(type);
            }
            catch (Exception)
            {
                // Any failure, such as a load error, a type-load error from GetTypes or a throwing
                // constructor, gives null, the same as a missing file.
                return null;
            }
        }
    }

    /// <summary>Settings of this machine, read from the appSettings of the program's configuration file.</summary>
    public static partial class LocalSettings
    {
        public const string kDontUseWord = "DontUseWord";

        public static bool DontUseWord
        {
            // Only "true" counts, after trimming and lower-casing, so " TRUE " is true while
            // "yes", "1" or a missing key are false.
            get { return GetAppSetting(kDontUseWord) == "true"; }
        }

        private static string GetAppSetting(string key)
        {
            // The file is read again on every call, so a changed setting is seen by the next read.
            string file = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return null;
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            XmlElement add = doc.SelectSingleNode("/configuration/appSettings/add[@key='" + key + "']") as XmlElement;
            // Null when there is no configuration file or no add element with this key; an add
            // element without a value attribute gives an empty string.
            return add == null ? null : add.GetAttribute("value").Trim().ToLowerInvariant();
        }
    }
}

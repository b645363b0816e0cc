/*
 * Loads the monitoring settings once, from XML, when the class is first used, and exposes them as
 * read-only static properties and two exclusion checks. The file is searched for first in a
 * subfolder of the local application data folder and then in the application's base directory. If
 * no file or section is found, an empty document and section are built so that every setting takes
 * its default. Exclusion entries are upper-cased at load, and the checks upper-case their input so
 * that prefix matching ignores case.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using ZetaLongPaths;

namespace SystemMonitoring
{
    public static class Configuration
    {
        private const string configurationFileName = "SystemMonitoring.config";

        /// <summary>
        /// Drive-letter and upper-cased path pairs parsed from configured values of the form
        /// "X:rest"; a Letter of '*' matches any drive.
        /// </summary>
        private static FSExcl[] filesystemExclusions;
        /// <summary>
        /// True only when at least one enabled entry was loaded, so lookups are skipped entirely
        /// otherwise.
        /// </summary>
        private static bool filesystemExclusionsEnabled;

        private static string[] registryExclusions;
        private static bool registryExclusionsEnabled;        

        public static MonitoringStartedTwice OnMonitoringStartedTwice { get; private set; }
        public static MonitoringStoppedTwice OnMonitoringStoppedTwice { get; private set; }
        public static bool RaiseErrorOnAddEventFail { get; private set; }
        public static bool RaiseErrorOnGetFileSizeFail { get; private set; }
        public static string IniFilesExts { get; private set; }
        public static uint MaxIniFileSize { get; private set; }

        /// <summary>
        /// Checks if given path is excluded from monitoring.
        /// </summary>
        /// <param name="path">Path to check. Can be both file or folder.</param>
        /// <returns>True if path is excluded, false otherwise.</returns>
        public static bool IsFilesystemExcluded(string path)
        {
            if (filesystemExclusionsEnabled)
            {
                // The path is split after its first two characters: "c:\Temp\a.txt" gives letter
                // 'C' and "\TEMP\A.TXT", which an entry '*' or 'C' with Path "\TEMP" matches.
                // Because the match is a plain prefix, "\TEMP" also matches "\TEMPDATA".
                char letter = char.ToUpper(path[0]);
                string pathUpper = path.Substring(2).ToUpper();

                if (filesystemExclusions.Any(e => (e.Letter == '*' || e.Letter == letter) && pathUpper.StartsWith(e.Path)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true when the upper-cased key path starts with any enabled registry exclusion.
        /// </summary>
        public static bool IsRegistryExcluded(string path)
        {
            if (registryExclusionsEnabled)
            {
                string pathUpper = path.ToUpper();

                if (registryExclusions.Any(s => pathUpper.StartsWith(s)))
                {
                    return true;
                }
            }

            return false;
        }

        static Configuration()
        {
            LoadConfiguration();
        }

        private static void LoadConfiguration()
        {
            XDocument xDoc = null;
            string specialFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string path = ZlpPathHelper.Combine(specialFolder, "MSI Generator");
            string configurationFilePath = ZlpPathHelper.Combine(path, configurationFileName);

            if (ZlpIOHelper.FileExists(configurationFilePath))
            {
                xDoc = XDocument.Load(configurationFilePath);
            }
            // The base-directory file is tried when the user file is absent, has no root, or lacks
            // the SystemMonitoringUtility element. If that file does not exist either, the
            // document already loaded is kept.
            if (xDoc == null || xDoc.Root == null || xDoc.Root.Element("SystemMonitoringUtility") == null)
            {
                var basePath = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, configurationFileName);

                if (ZlpIOHelper.FileExists(basePath))
                {
                    xDoc = XDocument.Load(basePath);
                }
            }
            if (xDoc == null)
            {
                xDoc = new XDocument();
            }
            if (xDoc.Root == null)
            {
                xDoc.Add(new XElement("configuration"));
            }
            if (xDoc.Root.Element("SystemMonitoringUtility") == null)
            {
                xDoc.Root.Add(new XElement("SystemMonitoringUtility"));
            }

            var element = xDoc.Root.Element("SystemMonitoringUtility");
            // Every lookup below tolerates a missing element and falls back to the given default.
            OnMonitoringStartedTwice = GetEnumProperty(element.Element("OnMonitoringStartedTwice"), MonitoringStartedTwice.DoNothing);
            OnMonitoringStoppedTwice = GetEnumProperty(element.Element("OnMonitoringStoppedTwice"), MonitoringStoppedTwice.DoNothing);
            RaiseErrorOnAddEventFail = GetBoolProperty(element.Element("RaiseErrorOnAddEventFail"), false);
            RaiseErrorOnGetFileSizeFail = GetBoolProperty(element.Element("RaiseErrorOnGetFileSizeFail"), false);
            IniFilesExts = GetStringProperty(element.Element("IniFilesExts"), "ini;url;inf");
            // An absent or unparsable value gives 64 * 1024 = 65536 bytes.
            MaxIniFileSize = GetUIntProperty(element.Element("MaxIniFileSize"), 64 * 1024);
            if (MaxIniFileSize > int.MaxValue) // 2GB
            {
                MaxIniFileSize = 64 * 1024; // reset to 64 KB
            }

            filesystemExclusions = GetFSExclusions(element.Element("FileSystemExclusions"));
            if (filesystemExclusions.Count() > 0) filesystemExclusionsEnabled = true; else filesystemExclusionsEnabled = false;

            registryExclusions = GetRegExclusions(element.Element("RegistryExclusions"));
            if (registryExclusions.Count() > 0) registryExclusionsEnabled = true; else registryExclusionsEnabled = false;
        }

        /// <summary>
        /// Names are matched case-insensitively, so "restart" yields Restart. An unknown name
        /// throws ArgumentException and gives the default.
        /// </summary>
        private static T GetEnumProperty<T>(XElement element, T defaultValue)
        {
            try
            {
                return (element != null) && !string.IsNullOrEmpty(element.Value) ? (T)Enum.Parse(typeof(T), element.Value, true) : defaultValue;
            }
            catch (ArgumentException)
            {
                return defaultValue;
            }
        }

        private static string GetStringProperty(XElement element, string defaultValue = "")
        {
            return ((element == null) || string.IsNullOrEmpty(element.Value)) ? defaultValue : element.Value;
        }

        /// <summary>
        /// Any parse failure gives the default, whether from letters, a minus sign or a value above
        /// uint.MaxValue.
        /// </summary>
        private static uint GetUIntProperty(XElement element, uint defaultValue = 0)
        {
            try
            {
                return (element != null) && !string.IsNullOrEmpty(element.Value) ? uint.Parse(element.Value) : defaultValue;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Only "true" or "false", in any case, are recognised; any other text, such as "1", and a
        /// missing element give the default.
        /// </summary>
        private static bool GetBoolProperty(XElement element, bool defaultValue)
        {
            if ((element != null) && (element.Value.ToLower() == "true"))
            {
                return true;
            }
            else if ((element != null) && (element.Value.ToLower() == "false"))
            {
                return false;
            }
            else
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Entries are read only when the container has enabled="1", and each excl child needs its
        /// own enabled="1". For example, "*:\Windows\Temp" becomes Letter '*' and Path
        /// "\WINDOWS\TEMP".
        /// </summary>
        private static FSExcl[] GetFSExclusions(XElement element)
        {
            FSExcl[] result = new FSExcl[0];
            if ((element != null) && (element.Attribute("enabled") != null) && (element.Attribute("enabled").Value == "1"))
            {
                // The query is lazy and is evaluated by both Count() and foreach; both passes see
                // the same elements, so the array size matches.
                var enabledElements = element.Elements("excl").Where(e => (e.Attribute("enabled") != null) && (e.Attribute("enabled").Value == "1"));
                result = new FSExcl[enabledElements.Count()];
                int i = 0;

                foreach (var item in enabledElements)
                {
                    // FSExcl is a struct, and indexing the array gives the element itself, so
                    // these assignments change the stored entry in place.
                    result[i].Letter = char.ToUpper(item.Value[0]);
                    result[i++].Path = item.Value.Substring(2).ToUpper();
                }
            }

            return result;
        }

        /// <summary>
        /// Uses the same enabled="1" gating as the filesystem list, but keeps each whole value
        /// upper-cased as a key prefix.
        /// </summary>
        private static string[] GetRegExclusions(XElement element)
        {
            string[] result = new string[0];
            if ((element != null) && (element.Attribute("enabled") != null) && (element.Attribute("enabled").Value == "1"))
            {
                var enabledElements = element.Elements("excl").Where(e => (e.Attribute("enabled") != null) && (e.Attribute("enabled").Value == "1"));
                result = new string[enabledElements.Count()];
                int i = 0;

                foreach (var item in enabledElements)
                {
                    result[i++] = item.Value.ToUpper();
                }
            }

            return result;
        }

        /// <summary>
        /// Chosen from the OnMonitoringStartedTwice element by case-insensitive name; DoNothing is
        /// the default.
        /// </summary>
        public enum MonitoringStartedTwice
        {
            DoNothing,
            ThrowException,
            Restart
        }

        public enum MonitoringStoppedTwice
        {
            DoNothing,
            ThrowException
        }

        /// <summary>
        /// One parsed filesystem exclusion: the upper-cased drive letter or '*', and the
        /// upper-cased remainder of the path after two characters.
        /// </summary>
        private struct FSExcl
        {
            public char Letter;
            public string Path;
        }
    }
}

/*
 * Helpers for the snapshot code: an XML writer for any serializable type, an 8.3 short name
 * builder, the limit on registry string length, and P/Invoke declarations for opening, querying
 * and closing registry keys.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace BusinessLayer.TreeProcessing.ImportExport
{
    public class TSerializer<T>
    {
        /// <summary>
        /// An existing file at fileName is overwritten.
        /// </summary>
        public void Save(T obj, string fileName)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                serializer.Serialize(writer, obj);
            }
        }
    }
}

namespace BusinessLayer.Utils
{
    public static class FileUtils
    {
        private const string invalidShortNameChars = " .+,;=[]";

        /// <summary>
        /// The 8.3 short name of the path's last segment: a name that fits 8.3 upper-cased, else
        /// the first six valid characters, "~1" and the first three of the extension.
        /// </summary>
        public static string GetShortName(string path)
        {
            // A path with no segment, such as "" or "\\", makes Last throw
            // InvalidOperationException.
            string name = path.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Last();
            // The last dot splits the name. For "a.b.c" the base is "a.b" and the extension is
            // "c". The '.' in the base fails the 8.3 test, and filtering gives "AB~1.C".
            int dot = name.LastIndexOf('.');
            string baseName = dot < 0 ? name : name.Substring(0, dot);
            string ext = dot < 0 ? "" : name.Substring(dot + 1);

            // "readme.txt" fits and gives "README.TXT". ".profile" has an empty base, so it takes
            // the long form and gives "~1.PRO".
            if (baseName.Length > 0 && baseName.Length <= 8 && ext.Length <= 3
                && !(baseName + ext).Any(ch => invalidShortNameChars.IndexOf(ch) >= 0))
            {
                return name.ToUpper();
            }

            // "Program Files" contains a space, so its first six valid characters "Progra" give
            // "PROGRA~1". The suffix is always "~1".
            string shortBase = new string(baseName.Where(ch => invalidShortNameChars.IndexOf(ch) < 0).Take(6).ToArray());
            string shortExt = new string(ext.Where(ch => invalidShortNameChars.IndexOf(ch) < 0).Take(3).ToArray());
            return (shortBase + "~1" + (shortExt.Length > 0 ? "." + shortExt : "")).ToUpper();
        }
    }
}

namespace BusinessLayer.Common.Configurations
{
    public static class SnapshotConfiguration
    {
        /// <summary>
        /// The longest registry string kept as text; a longer one is kept as a checksum.
        /// </summary>
        public static int MaxRegStringVal = 4096;
    }
}

namespace BusinessLayer.Common.Utils
{
    public static class Win32Api
    {
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegOpenKeyExW")]
        public static extern int RegOpenKeyEx(UIntPtr hKey, string subKey, int ulOptions, int samDesired, out UIntPtr hkResult);

        /// <summary>
        /// lpcbData passes in the buffer size and gets back the number of bytes written; a null
        /// lpData asks only for the size.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegQueryValueExW")]
        public static extern int RegQueryValueEx(UIntPtr hKey, string lpValueName, int lpReserved, out uint lpType, byte[] lpData, ref uint lpcbData);

        [DllImport("advapi32.dll")]
        public static extern int RegCloseKey(UIntPtr hKey);
    }
}

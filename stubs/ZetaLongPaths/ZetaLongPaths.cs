// Stand-in for the ZetaLongPaths library (not served by any registry here): only the members that
// SystemMonitoring calls, handed on to System.IO. The project builds Windows paths with '\'; they
// reach System.IO in the host's form.
using System;
using System.IO;
using System.Linq;

namespace ZetaLongPaths
{
    public static class ZlpPathHelper
    {
        public static string Combine(string path1, string path2)
        {
            return Path.Combine(ToHost(path1), ToHost(path2));
        }

        public static string GetFullPath(string path)
        {
            return Path.GetFullPath(ToHost(path));
        }

        public static string GetDirectoryPathNameFromFilePath(string filePath)
        {
            return Path.GetDirectoryName(ToHost(filePath));
        }

        /// <summary>
        /// '\' becomes the host's directory separator.
        /// </summary>
        internal static string ToHost(string path)
        {
            // Turns each '\' into the host separator and leaves all else to System.IO, so paths
            // get no long-path handling here, unlike ZetaLongPaths, which calls the Win32 file
            // functions itself and uses their long-path prefix.
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }
    }

    public static class ZlpIOHelper
    {
        public static bool FileExists(string filePath)
        {
            return File.Exists(ZlpPathHelper.ToHost(filePath));
        }

        public static bool DirectoryExists(string folderPath)
        {
            return Directory.Exists(ZlpPathHelper.ToHost(folderPath));
        }

        public static void DeleteDirectory(string folderPath, bool recursive)
        {
            Directory.Delete(ZlpPathHelper.ToHost(folderPath), recursive);
        }

        public static ZlpFileInfo[] GetFiles(string folderPath, string pattern)
        {
            return new ZlpDirectoryInfo(folderPath).GetFiles(pattern);
        }

        public static void CreateDirectory(string folderPath)
        {
            Directory.CreateDirectory(ZlpPathHelper.ToHost(folderPath));
        }

        public static void CopyFile(string sourceFilePath, string destinationFilePath, bool overwriteExisting)
        {
            File.Copy(ZlpPathHelper.ToHost(sourceFilePath), ZlpPathHelper.ToHost(destinationFilePath), overwriteExisting);
        }
    }

    public class ZlpFileInfo
    {
        private readonly FileInfo _info;

        public ZlpFileInfo(string path)
        {
            _info = new FileInfo(ZlpPathHelper.ToHost(path));
        }

        public long Length { get { return _info.Length; } }
        public string Name { get { return _info.Name; } }
        public string FullName { get { return _info.FullName; } }
        public DateTime LastWriteTime { get { return _info.LastWriteTime; } }
    }

    public class ZlpDirectoryInfo
    {
        private readonly DirectoryInfo _info;

        public ZlpDirectoryInfo(string path)
        {
            _info = new DirectoryInfo(ZlpPathHelper.ToHost(path));
        }

        public string Name { get { return _info.Name; } }
        public string FullName { get { return _info.FullName; } }

        public ZlpDirectoryInfo[] GetDirectories()
        {
            return _info.GetDirectories().Select(d => new ZlpDirectoryInfo(d.FullName)).ToArray();
        }

        public ZlpFileInfo[] GetFiles(string pattern = "*")
        {
            return _info.GetFiles(pattern).Select(f => new ZlpFileInfo(f.FullName)).ToArray();
        }
    }
}

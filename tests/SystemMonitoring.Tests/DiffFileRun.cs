using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SystemMonitoring.Common;
using SystemMonitoring.FilesystemMonitoring;

namespace SystemMonitoring.Tests
{
    /// <summary>
    /// Runs a DiffFileEventsQueue as the monitors join it (through SystemMonitorImpl, here with
    /// no drivers), in a fresh folder under Root, and reads back the difference file it saves.
    /// </summary>
    class DiffFileRun
    {
        public const string Root = "/tmp/SystemMonitoring.Tests";

        public readonly string Dir;
        public readonly string IniDir;
        public readonly string DiffFileName;
        public readonly DiffFileEventsQueue Queue = new DiffFileEventsQueue();
        public readonly SystemMonitorImpl Impl;

        public DiffFileRun(string name)
        {
            Dir = Fresh(Path.Combine(Root, name));
            IniDir = Fresh(Path.Combine(Dir, "ini_files"));
            DiffFileName = Path.Combine(Dir, "out", "diff.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(DiffFileName));
            Queue.DF.IniFilesPath = IniDir;
            Queue.DF.IniFilesExts = new List<string> { "ini" };
            Impl = new SystemMonitorImpl(new DriversArray(), Queue);
            Impl.Start();
        }

        public static string Fresh(string dir)
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A host path in the form FilesystemEvent.FixPath gives it: the drive "/", then the path
        /// with '\' separators.
        /// </summary>
        public static string Win(string hostPath)
        {
            return "/" + hostPath.Replace('/', '\\');
        }

        public string File(string relative, string content = null)
        {
            string path = Path.Combine(Dir, relative);
            if (content != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                System.IO.File.WriteAllText(path, content);
            }
            return path;
        }

        public void Add(FilesystemEvent.EventType type, string relative, bool isDirectory = false, string newRelative = null,
            long size = -1, long oldSize = -1)
        {
            Queue.AddEvent(new FilesystemEvent
            {
                type = type,
                filename = Win(Path.GetFullPath(Path.Combine(Dir, relative))),
                newfilename = newRelative == null ? null : Win(Path.GetFullPath(Path.Combine(Dir, newRelative))),
                isDirectory = isDirectory,
                Size = size,
                OldSize = oldSize,
            });
        }

        public XDocument Save()
        {
            Impl.Stop(DiffFileName);
            return XDocument.Load(DiffFileName);
        }

        /// <summary>
        /// The one element of the given kind (TFile, TDirectory, TRegKey, TRegValue) with that
        /// name; null when there is none.
        /// </summary>
        public static XElement Find(XDocument doc, string kind, string name)
        {
            return doc.Descendants(kind).SingleOrDefault(e => (string)e.Element("Name") == name);
        }
    }
}

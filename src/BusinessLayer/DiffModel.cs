using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BusinessLayer.Permissions;
using PACE.Common.RegistryFileParser.Abstraction;

namespace BusinessLayer.DiffModel
{
    public enum MachineArchitecture
    {
        x86,
        x64,
    }

    /// <summary>
    /// What happened to an object during monitoring: made, changed, or removed.
    /// </summary>
    public enum State
    {
        New,
        Existing,
        Deleted,
    }

    public enum FileType
    {
        UNKNOWN,
        INI,
        LNK,
    }

    /// <summary>
    /// The difference file: what an installation changed.
    /// </summary>
    public class DiffFile
    {
        public MachineArchitecture Architecture { get; set; }
        public TLocalDrives LocalDrives { get; set; }
        public TRegistry Registry { get; set; }
        public PermissionDifferenceList Permissions { get; set; }
    }

    public class TLocalDrives
    {
        public List<TDirectory> Drives { get; set; } = new List<TDirectory>();
        /// <summary>
        /// Where the copies of the ini files are kept.
        /// </summary>
        public string OriginalFilesDir { get; set; }

        /// <summary>
        /// Adds a drive named letter + ":"; a drive that is no letter, such as the root "/" that
        /// FilesystemEvent.FixPath gives under Mono, keeps its character as its name.
        /// </summary>
        public void CreateDrive(char letter)
        {
            TDirectory drive = new TDirectory();
            drive.Name = char.IsLetter(letter) ? letter + ":" : letter.ToString();
            drive.ID = drive.Name.ToLower();
            Drives.Add(drive);
        }

        /// <summary>
        /// The drive is found by the first character of the path, each further segment by name
        /// ignoring case; null when any is missing.
        /// </summary>
        public TDirectory FindDirectoryByPath(string path)
        {
            string[] segments = path.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
                return null;

            TDirectory dir = Drives.FirstOrDefault(d => char.ToUpperInvariant(d.Name[0]) == char.ToUpperInvariant(segments[0][0]));
            for (int i = 1; dir != null && i < segments.Length; i++)
            {
                dir = dir.SubDirectories.FirstOrDefault(d => string.Compare(d.Name, segments[i], true) == 0);
            }
            return dir;
        }
    }

    public class TDirectory
    {
        public string Name { get; set; }
        public string ID { get; set; }
        public State State { get; set; }
        public string ShortName { get; set; }
        public List<TFile> Files { get; set; } = new List<TFile>();
        public List<TDirectory> SubDirectories { get; set; } = new List<TDirectory>();

        [XmlIgnore]
        public TDirectory ParentDirectory { get; set; }

        /// <summary>
        /// A drive's full path is its name.
        /// </summary>
        public string FullPath
        {
            get { return ParentDirectory == null ? Name : ParentDirectory.FullPath + @"\" + Name; }
        }

        public void AddFile(TFile file)
        {
            file.ParentDirectory = this;
            Files.Add(file);
        }

        public void AddDirectory(TDirectory dir)
        {
            dir.ParentDirectory = this;
            SubDirectories.Add(dir);
        }
    }

    public class TFile
    {
        public string Name { get; set; }
        public string ID { get; set; }
        public State State { get; set; }
        /// <summary>
        /// -1: unknown.
        /// </summary>
        public long Size { get; set; } = -1;
        public long OldSize { get; set; } = -1;
        public string ModifyDate { get; set; }
        public string OldModifyDate { get; set; }
        public string SourcePath { get; set; }
        public string OldSourcePath { get; set; }
        public FileType Type { get; set; }
        public string ShortName { get; set; }

        [XmlIgnore]
        public TDirectory ParentDirectory { get; set; }

        public string FullPath
        {
            get { return ParentDirectory == null ? Name : ParentDirectory.FullPath + @"\" + Name; }
        }
    }

    public class TRegistry
    {
        public List<TRegKey> RootKeys { get; set; } = new List<TRegKey>();

        public void AddKey(TRegKey key)
        {
            key.ParentKey = null;
            RootKeys.Add(key);
        }
    }

    public class TRegKey
    {
        public string Name { get; set; }
        public string ID { get; set; }
        public State State { get; set; }
        public List<TRegValue> Values { get; set; } = new List<TRegValue>();
        public List<TRegKey> SubKeys { get; set; } = new List<TRegKey>();

        [XmlIgnore]
        public TRegKey ParentKey { get; set; }

        public string FullPath
        {
            get { return ParentKey == null ? Name : ParentKey.FullPath + @"\" + Name; }
        }

        public void AddKey(TRegKey key)
        {
            key.ParentKey = this;
            SubKeys.Add(key);
        }

        public void AddValue(TRegValue value)
        {
            Values.Add(value);
        }
    }

    /// <summary>
    /// A value's data is kept as text (XmlValue, Base64 when IsEncoded) or as a checksum; the Old
    /// members hold it as it was before the change.
    /// </summary>
    public class TRegValue
    {
        public string Name { get; set; }
        public string ID { get; set; }
        public State State { get; set; }
        public EnumDataType.RegistryDataType RegType { get; set; }
        public string XmlValue { get; set; }
        public bool IsEncoded { get; set; }
        public string Checksum { get; set; }
        public EnumDataType.RegistryDataType OldRegType { get; set; }
        public string OldXmlValue { get; set; }
        public bool OldIsEncoded { get; set; }
        public string OldChecksum { get; set; }
    }
}

/*
 * Collects filesystem and registry monitoring events into an in-memory diff tree of drives,
 * directories, files, registry keys and values, plus lists of old and new permissions, and writes
 * the result with TSerializer. AddEvent sends each event, by its exact runtime type, to a PreAdd
 * method. That method drops excluded paths, builds a node with a New, Existing or Deleted state
 * and passes it to AddFile, AddDir, AddValue or AddKey. Those methods create missing parents as
 * Existing, combine repeats by case-insensitive name, and take a New entry back out when it is
 * later deleted. Moves and renames add the target as New and then fill it, through FillDirectory
 * or FillKey, from the live filesystem or registry and from the tracked source node. Save copies
 * the ini files next to the output, builds the permission difference, patches unknown sizes and
 * serializes; it then nulls the tree, so Clear must run before further events are added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using BusinessLayer;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Utils;
using BusinessLayer.DiffModel;
using BusinessLayer.Permissions;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils;
using Directory = System.IO.Directory;
using PACE.Common.Logging;
using PACE.Common.RegistryFileParser.Abstraction;
using File = System.IO.File;
using SystemMonitoring.FilesystemMonitoring;
using SystemMonitoring.RegistryMonitoring;
using SystemMonitoring.Utils;
using Microsoft.Win32;
using RegistryValueKind = Microsoft.Win32.RegistryValueKind;

using ZetaLongPaths;


namespace SystemMonitoring
{
    /// <summary>
    /// Keeps one diff at a time in instance state, and no member takes a lock; every Add method
    /// changes the shared tree and lists directly.
    /// </summary>
    internal class DiffFileWrapper
    {
        /// <summary>
        /// Root of the tree being built, with drives under LocalDrives and keys under Registry.
        /// Clear replaces it and Save sets it to null, so it is usable only between a Clear (or the
        /// constructor) and the next Save.
        /// </summary>
        private DiffFile difffile;

        /// <summary>
        /// Folder whose top-level files Save copies into txt_files next to the diff file;
        /// CopyIniFiles lists it unconditionally, so it must be set before Save.
        /// </summary>
        public string IniFilesPath;
        /// <summary>
        /// Name suffixes that GetFileType maps to FileType.INI, compared ignoring case; it must be
        /// non-null before any file is newly inserted, because AddFile calls GetFileType then.
        /// </summary>
        public List<string> IniFilesExts;

        /// <summary>
        /// First security seen per object: an entry is added only if none exists yet for that path.
        /// Example: changes A to B, then B to C, on one folder leave A here and C in permsListNew,
        /// so Save compares A against C.
        /// </summary>
        private PermissionList permsListOld;
        /// <summary>
        /// Latest security per object: each change removes any entry for the path and appends the
        /// new one.
        /// </summary>
        private PermissionList permsListNew;

        /// <summary>
        /// Entry that AddFile returned for the latest WRITTEN event, so the next WRITTEN event on
        /// the same path can update it directly. It is reset by Clear, by other file events that
        /// reach the end of PreAddFile, and to null when AddFile dropped the entry.
        /// </summary>
        private TFile lastWrittenFile;

        /// <summary>
        /// Starts with an empty tree so AddEvent can be called at once.
        /// </summary>
        public DiffFileWrapper()
        {
            Clear();
        }

        /// <summary>
        /// Matches on the exact runtime type, so subclasses of FilesystemEvent or RegistryEvent and
        /// any other event type are ignored without logging. Failures are logged with the full
        /// event and swallowed, unless Configuration.RaiseErrorOnAddEventFail is set; then they are
        /// rethrown wrapped in SystemMonitoringException.
        /// </summary>
        public void AddEvent(Common.MonitoringEvent ev)
        {
            if (ev.GetType() == typeof(FilesystemEvent))
            {
                FilesystemEvent fsEvent = (FilesystemEvent)ev;
                try
                {
                    switch (fsEvent.type)
                    {
                        // Security changes only update the permission lists and add no node to the
                        // tree.
                        case FilesystemEvent.EventType.SECURITYSET:
                            PreAddPermission(fsEvent);
                            break;
                        default:
                            if (fsEvent.isDirectory)
                                PreAddDir(fsEvent);
                            else
                                PreAddFile(fsEvent);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    this.LogFullEvent(ev, ex);
                    if (Configuration.RaiseErrorOnAddEventFail)
                        throw new SystemMonitoringException("Adding filesystem event failed", ex);
                }
            }
            else if (ev.GetType() == typeof(RegistryEvent))
            {
                RegistryEvent regEvent = (RegistryEvent)ev;
                try
                {
                    // Registry event types not named in these three branches fall through and are
                    // ignored.
                    if (regEvent.type == RegistryEvent.EventType.KEY_SECURITYSET)
                        PreAddRegistryPermission(regEvent);
                    else if (regEvent.type == RegistryEvent.EventType.KEY_CREATED ||
                             regEvent.type == RegistryEvent.EventType.KEY_RENAMED ||
                             regEvent.type == RegistryEvent.EventType.KEY_DELETED)
                        PreAddKey(regEvent);
                    else if (regEvent.type == RegistryEvent.EventType.VALUE_CREATED ||
                             regEvent.type == RegistryEvent.EventType.VALUE_MODIFIED ||
                             regEvent.type == RegistryEvent.EventType.VALUE_DELETED)
                        PreAddValue(regEvent);
                }
                catch (Exception ex)
                {
                    this.LogFullEvent(ev, ex);
                    if (Configuration.RaiseErrorOnAddEventFail)
                        throw new SystemMonitoringException("Adding registry event failed", ex);
                }
            }
        }

        /// <summary>
        /// A null file name does nothing: no copy, no serialization, no clearing. The ini files are
        /// copied first because CopyIniFiles stores their folder in the tree, and sizes are patched
        /// before serialization so no -1 is written.
        /// </summary>
        public void Save(string fileName)
        {
            if (fileName == null)
                return;

            Logger.Log(LogLevel.INFO, "Saving diff file");

            // copies ini files to diff path
            this.CopyIniFiles(fileName, this.difffile);

            // copies permissions
            difffile.Permissions = new PermissionDifferenceList(permsListOld, permsListNew);
            Logger.Log(LogLevel.INFO, "Permissions section created");

            // RescanSize walks each drive recursively and replaces each Size and OldSize still at
            // -1.
            foreach (TDirectory dir in difffile.LocalDrives.Drives)
                RescanSize(dir);

            // serialize the object
            TSerializer<DiffFile> serializer = new TSerializer<DiffFile>();
            serializer.Save(difffile, fileName);
            // Drops the tree and both permission lists; difffile is null from here on, so another
            // Save or AddEvent needs Clear first.
            this.ClearAfterSave();
            Logger.Log(LogLevel.INFO, "Diff file saved");
        }

        /// <summary>
        /// Resets the tree, the permission lists and the write shortcut; the architecture comes
        /// from the operating system's bitness, not from the process.
        /// </summary>
        public void Clear()
        {
            this.difffile = new DiffFile();
            this.difffile.Architecture = Environment.Is64BitOperatingSystem
                ? MachineArchitecture.x64
                : MachineArchitecture.x86;
            this.difffile.LocalDrives = new TLocalDrives();
            this.difffile.Registry = new TRegistry();

            this.permsListOld = new PermissionList();
            this.permsListNew = new PermissionList();
            this.lastWrittenFile = null;
        }

        private void ClearAfterSave()
        {
            this.difffile = null;
            this.permsListOld = null;
            this.permsListNew = null;
        }

        /// <summary>
        /// Rescans size of all files that have no size proper (=i.e. have value == -1)
        /// </summary>
        /// <param name="dir">Directory to scan</param>
        private void RescanSize(TDirectory dir)
        {
            // rescan files
            foreach (TFile file in dir.Files)
            {
                // process size
                if (file.Size == -1)
                {
                    // Files whose Size is still -1 get their current length from disk; on failure
                    // the size becomes 0, and the error is logged only when
                    // RaiseErrorOnGetFileSizeFail is set. OldSize -1 becomes 0 in either case.
                    try
                    {
                        var f = new ZlpFileInfo(file.FullPath);
                        file.Size = f.Length;
                    }
                    catch (Exception ex)
                    {
                        if (Configuration.RaiseErrorOnGetFileSizeFail)
                            Logger.Log(LogLevel.ERROR, "Unable to get file size for {0} ({1})", file.FullPath, ex.InnerException);
                        file.Size = 0;
                    }
                }

                // process old size
                if (file.OldSize == -1)
                    file.OldSize = 0;
            }

            // rescan sub-directories
            foreach (TDirectory dir2 in dir.SubDirectories)
                RescanSize(dir2);
        }

        /// <summary>
        /// Builds the folder txt_files beside the diff file, e.g. D:\out\run.diff gives
        /// D:\out\txt_files. Any previous copy is deleted recursively, and then every top-level
        /// file of IniFilesPath is copied in, overwriting. The folder is created only when there is
        /// at least one file, but its path is stored in the tree either way.
        /// </summary>
        private void CopyIniFiles(string diffFileName, DiffFile diffFile)
        {
            // the path, where original files to be stored
            var diffFileDir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(ZlpPathHelper.GetFullPath(diffFileName));
            var originalFilesDir = ZlpPathHelper.Combine(diffFileDir, "txt_files");

            // clear original directory
            if (ZlpIOHelper.DirectoryExists(originalFilesDir))
                ZlpIOHelper.DeleteDirectory(originalFilesDir, true);

            // get ini files
            var files = ZlpIOHelper.GetFiles(IniFilesPath, "*.*");
            if (files.Length > 0)
            {
                // create original directory
                ZlpIOHelper.CreateDirectory(originalFilesDir);
                // copy all files
                foreach (var file in files)
                {
                    ZlpIOHelper.CopyFile(file.FullName, ZlpPathHelper.Combine(originalFilesDir, file.Name), true);
                }
            }

            // store path to the diff path
            diffFile.LocalDrives.OriginalFilesDir = originalFilesDir;
        }

        /// <summary>
        /// Logs each field of the event on its own line at ERROR, with the literal text null for
        /// missing strings and the exception attached; events of other types log nothing.
        /// </summary>
        private void LogFullEvent(Common.MonitoringEvent ev, Exception ex)
        {
            if (ev.GetType() == typeof(FilesystemEvent))
            {
                FilesystemEvent fsEvent = (FilesystemEvent)ev;
                string exceptMsg = "An error occured while trying to process filesystem event. Event data:\r\n";
                exceptMsg += string.Format("Filesystem event type: {0}\r\n", fsEvent.type.ToString());
                exceptMsg += string.Format("Filesystem object type: {0}\r\n", fsEvent.isDirectory ? "directory" : "file");
                exceptMsg += string.Format("Filesystem object path: {0}\r\n", fsEvent.filename != null ? fsEvent.filename : "null");
                exceptMsg += string.Format("Filesystem object new path: {0}\r\n", fsEvent.newfilename != null ? fsEvent.newfilename : "null");
                exceptMsg += string.Format("Filesystem object copy path: {0}\r\n", fsEvent.copyfilename != null ? fsEvent.copyfilename : "null");
                exceptMsg += string.Format("Filesystem object size: {0}\r\n", fsEvent.Size);
                exceptMsg += string.Format("Filesystem object old size: {0}\r\n", fsEvent.OldSize);
                exceptMsg += string.Format("Filesystem object modify date: {0}\r\n", fsEvent.ModifyDate != null ? fsEvent.ModifyDate : "null");
                exceptMsg += string.Format("Filesystem object old modify date: {0}", fsEvent.OldModifyDate != null ? fsEvent.OldModifyDate : "null");
                Logger.Log(LogLevel.ERROR, exceptMsg, ex);
            }
            else if (ev.GetType() == typeof(RegistryEvent))
            {
                RegistryEvent regEvent = (RegistryEvent)ev;
                string exceptMsg = "An error occured while trying to process registry event. Event data:\r\n";
                exceptMsg += string.Format("Registry event type: {0}\r\n", regEvent.type.ToString());
                exceptMsg += string.Format("Registry event keyName field: {0}\r\n", regEvent.keyName != null ? regEvent.keyName : "null");
                exceptMsg += string.Format("Registry event newKeyName field: {0}\r\n", regEvent.newKeyName != null ? regEvent.newKeyName : "null");
                exceptMsg += string.Format("Registry event valueName field: {0}\r\n", regEvent.valueName != null ? regEvent.valueName : "null");
                Logger.Log(LogLevel.ERROR, exceptMsg, ex);
            }
        }

        /// <summary>
        /// The two security objects are cast to DirectorySecurity or FileSecurity according to
        /// isDirectory, so a mismatched security object throws here and AddEvent logs the event.
        /// </summary>
        private void PreAddPermission(FilesystemEvent ev)
        {
            if (Configuration.IsFilesystemExcluded(ev.filename))
                return;

            PermissionObjectFile permOld, permNew;
            if (ev.isDirectory)
            {
                permOld = GetPermissions.Directory(ev.filename, (DirectorySecurity)ev.OldSecurity);
                permNew = GetPermissions.Directory(ev.filename, (DirectorySecurity)ev.NewSecurity);
            }
            else
            {
                permOld = GetPermissions.File(ev.filename, (FileSecurity)ev.OldSecurity);
                permNew = GetPermissions.File(ev.filename, (FileSecurity)ev.NewSecurity);
            }

            // Paths compare ignoring case and must also match on Type, so a file and a directory
            // with the same path are kept apart.
            bool exists = this.permsListOld.FileSystemPermissions.Exists(
                permObj => permObj.Type == permOld.Type && string.Compare(permObj.Path, permOld.Path, true) == 0);
            if (!exists)
                this.permsListOld.FileSystemPermissions.Add(permOld);

            // Removing before adding keeps one entry per path and type, holding the newest
            // security.
            this.permsListNew.FileSystemPermissions.RemoveAll(
                permObj => permObj.Type == permNew.Type && string.Compare(permObj.Path, permNew.Path, true) == 0
            );
            this.permsListNew.FileSystemPermissions.Add(permNew);
        }

        private void PreAddRegistryPermission(RegistryEvent ev)
        {
            if (Configuration.IsRegistryExcluded(ev.keyName))
                return;

            PermissionObjectRegistry permOld = GetPermissions.RegKey(ev.keyName, ev.OldSecurity);
            PermissionObjectRegistry permNew = GetPermissions.RegKey(ev.keyName, ev.NewSecurity);

            // Registry entries match on path alone, ignoring case, with the same rules: the first
            // entry is kept in the old list and the last one in the new list.
            bool exists = this.permsListOld.RegistryPermissions.Exists(
                permObj => string.Compare(permObj.Path, permOld.Path, true) == 0);
            if (!exists)
                this.permsListOld.RegistryPermissions.Add(permOld);

            this.permsListNew.RegistryPermissions.RemoveAll(
                permObj => string.Compare(permObj.Path, permNew.Path, true) == 0
            );
            this.permsListNew.RegistryPermissions.Add(permNew);
        }

        /// <summary>
        /// A plain suffix test using the current culture and ignoring case: with IniFilesExts
        /// holding .ini, Setup.INI gives INI. The ini list is checked first, and the lnk test has
        /// no dot, so any name ending in those three letters counts as LNK. Everything else is
        /// UNKNOWN.
        /// </summary>
        private FileType GetFileType(string fileName)
        {
            foreach (string ext in IniFilesExts)
            {
                if (fileName.EndsWith(ext, true, System.Threading.Thread.CurrentThread.CurrentCulture))
                {
                    return FileType.INI;
                }
            }

            if (fileName.EndsWith("lnk", true, System.Threading.Thread.CurrentThread.CurrentCulture))
            {
                return FileType.LNK;
            }

            return FileType.UNKNOWN;
        }

        /// <summary>
        /// For MOVED the exclusion check waits, because the destination may be included while the
        /// source is not; the source is checked after the destination has been added.
        /// </summary>
        private void PreAddFile(FilesystemEvent ev)
        {
            if (ev.type != FilesystemEvent.EventType.MOVED && Configuration.IsFilesystemExcluded(ev.filename))
                return;

            TFile file = new TFile();

            // The size is read from disk only when the file should still be at ev.filename;
            // deletes have nothing to read, and moves read the new path below. A failed read
            // leaves -1 on the event, and the >= 0 test further down keeps it out of the entry.
            if (ev.type != FilesystemEvent.EventType.DELETED && ev.type != FilesystemEvent.EventType.MOVED)
            {
                try
                {
                    ev.Size = new ZlpFileInfo(ev.filename).Length;
                }
                catch (Exception ex)
                {
                    if (Configuration.RaiseErrorOnGetFileSizeFail)
                        Logger.Log(LogLevel.ERROR, "Unable to get file size for {0} ({1})", ev.filename, ex.InnerException);
                    ev.Size = -1;
                }
            }

            switch (ev.type)
            {
                case FilesystemEvent.EventType.CREATED:
                    file.State = State.New;
                    break;

                case FilesystemEvent.EventType.OVERWRITTEN:
                case FilesystemEvent.EventType.SUPERSEDED:
                    file.State = State.Existing;
                    break;

                case FilesystemEvent.EventType.WRITTEN:
                    // Consecutive writes to the same file update the entry stored last instead of
                    // merging again, which keeps a stream of small writes cheap. Only the directly
                    // preceding written file is remembered; any other file event and Clear forget it.
                    if (lastWrittenFile != null && lastWrittenFile.FullPath == ev.filename)
                    {
                        lastWrittenFile.Size = ev.Size;
                        lastWrittenFile.ModifyDate = ev.ModifyDate;
                        return;
                    }
                    else
                    {
                        file.State = State.Existing;
                    }
                    break;

                // A move becomes two entries: the destination as New, added first, and the source
                // as Deleted, added at the end unless its path is excluded.
                case FilesystemEvent.EventType.MOVED:
                    file.State = State.Deleted;

                    // The destination's size is read here because the read at the top skips MOVED;
                    // a -1 from a failed read stays in the entry until RescanSize runs at Save.
                    if (!Configuration.IsFilesystemExcluded(ev.newfilename))
                    {
                        // non-root path
                        string fileName = GetName(ev.newfilename);

                        // get size
                        long size;
                        try
                        {
                            size = new ZlpFileInfo(ev.newfilename).Length;
                        }
                        catch (Exception ex)
                        {
                            if (Configuration.RaiseErrorOnGetFileSizeFail)
                                Logger.Log(LogLevel.ERROR, "Unable to get file size for {0} ({1})", ev.newfilename, ex.InnerException);
                            size = -1;
                        }

                        string filePath = GetPath(ev.newfilename);

                        TFile file2 = new TFile();
                        file2.Name = fileName;
                        file2.ID = fileName.ToLower();
                        file2.Size = size;
                        file2.State = State.New;
                        file2.SourcePath = ev.newfilename;
                        this.AddFile(filePath, file2);
                    }
                    break;

                case FilesystemEvent.EventType.DELETED:
                    file.State = State.Deleted;
                    break;
            }

            // When the source of a move lies in an excluded path, only the destination is
            // recorded.
            if (ev.type == FilesystemEvent.EventType.MOVED && Configuration.IsFilesystemExcluded(ev.filename))
                return;

            file.Name = GetName(ev.filename);
            file.ID = file.Name.ToLower();
            file.SourcePath = ev.filename;
            if (!string.IsNullOrEmpty(ev.copyfilename))
                file.OldSourcePath = ev.copyfilename;
            // Negative sizes and null dates from the event are not copied, so the TFile defaults
            // stay.
            if (ev.Size >= 0) file.Size = ev.Size;
            if (ev.OldSize >= 0) file.OldSize = ev.OldSize;
            if (ev.ModifyDate != null) file.ModifyDate = ev.ModifyDate;
            if (ev.OldModifyDate != null) file.OldModifyDate = ev.OldModifyDate;

            // AddFile returns the merged or inserted entry. It returns null when a New file was
            // just deleted, which also ends the write shortcut.
            if (ev.type == FilesystemEvent.EventType.WRITTEN)
            {
                this.lastWrittenFile = AddFile(GetPath(ev.filename), file);
            }
            else
            {
                // Any other event type ends the WRITTEN shortcut, so a later write to the same
                // file goes through AddFile again.
                this.lastWrittenFile = null;
                AddFile(GetPath(ev.filename), file);
            }
        }

        /// <summary>
        /// Follows the same pattern as PreAddFile, without sizes and without the write shortcut; a
        /// WRITTEN event on a directory counts as Existing.
        /// </summary>
        private void PreAddDir(FilesystemEvent ev)
        {
            if (ev.type != FilesystemEvent.EventType.MOVED && Configuration.IsFilesystemExcluded(ev.filename))
                return;

            TDirectory dir = new TDirectory();
            dir.Name = GetName(ev.filename);
            dir.ID = dir.Name.ToLower();

            switch (ev.type)
            {
                case FilesystemEvent.EventType.CREATED:
                    dir.State = State.New;
                    break;

                case FilesystemEvent.EventType.OVERWRITTEN:
                case FilesystemEvent.EventType.SUPERSEDED:
                case FilesystemEvent.EventType.WRITTEN:
                    dir.State = State.Existing;
                    break;

                case FilesystemEvent.EventType.MOVED:
                    dir.State = State.Deleted;

                    if (!Configuration.IsFilesystemExcluded(ev.newfilename))
                    {
                        string name = GetName(ev.newfilename);
                        string path = GetPath(ev.newfilename);

                        TDirectory dir2 = new TDirectory();
                        dir2.Name = name;
                        dir2.ID = name.ToLower();
                        dir2.State = State.New;

                        // The destination gets filesPath set to the source, so AddDir fills it
                        // from disk and from the source's tracked children before the source is
                        // marked Deleted below. If the source was New, that later call removes it
                        // from the tree, so filling first keeps its contents under the new name.
                        this.AddDir(path, dir2, ev.filename);
                    }
                    break;

                case FilesystemEvent.EventType.DELETED:
                    dir.State = State.Deleted;
                    break;
            }

            if (ev.type == FilesystemEvent.EventType.MOVED && Configuration.IsFilesystemExcluded(ev.filename))
                return;

            // GetPath returns null for a single-segment name such as C:, and AddDir then treats
            // the directory as a drive root.
            this.AddDir(GetPath(ev.filename), dir);
        }

        /// <summary>
        /// Adds file to the diff structure
        /// </summary>
        /// <param name="path">non-empty path</param>
        /// <param name="file"></param>
        private TFile AddFile(string path, TFile file)
        {
            // dir cannot be null
            if (path == null)
                throw new SystemMonitoringException("File cannot be added to filesystem root (like harddrives do).");

            // find dir
            var dir = this.difffile.LocalDrives.FindDirectoryByPath(path);

            // if if does not exist, then create it
            if (dir == null)
            {
                // The parent directory is missing: split the path, e.g. C:\a\b into parent C:\a
                // and name b, and insert it as Existing; AddDir recurses the same way up to the
                // drive.
                var path2 = GetPath(path);
                var name = GetName(path);

                TDirectory dir2 = new TDirectory();
                dir2.Name = name;
                dir2.ID = name.ToLower();
                dir2.State = State.Existing;

                dir = this.AddDir(path2, dir2);
            }

            // find file, if it exists, we have to apply changes
            var existingFiles =
                dir.Files.Where(x => string.Compare(x.Name, file.Name, true) == 0);
            // Names compare ignoring case, so Foo.txt and foo.TXT are one entry, and only the
            // first match is used.
            if (existingFiles.Count() > 0)
            {
                TFile existingFile = existingFiles.First();

                // removing deleted
                if (existingFile.State == State.New)
                {
                    // A file created and then deleted in the same session is removed as if it
                    // never existed, and so is each ancestor directory left empty that is not New.
                    if (file.State == State.Deleted)
                    {
                        dir.Files.RemoveAll(x => string.Compare(x.Name, file.Name, true) == 0);

                        // removes empty dirs
                        while (dir != null && dir.State != State.New && dir.Files.Count == 0 && dir.SubDirectories.Count == 0)
                        {
                            // Each pass removes the current empty directory from its parent and
                            // moves up. The loop stops at a New or non-empty directory, and a
                            // drive is never removed because it has no parent to remove it from.
                            string subDirName = dir.Name;
                            dir = dir.ParentDirectory;
                            if (dir != null)
                                dir.SubDirectories.RemoveAll(x => string.Compare(x.Name, subDirName, true) == 0);
                        }

                        // returns null, because the added file is not added anymore, so lastWrittenFile will not be used.
                        return null;
                    }
                    // An Existing event on a New file keeps it New, because CopyProperties below
                    // also copies State.
                    if (file.State == State.Existing)
                    {
                        file.State = State.New;
                    }
                }

                // A freshly inserted file carries OldSize -1, so the first repeat event records
                // the size seen at the first event. Example: a first event with size 100 gives
                // Size 100 and OldSize -1; a second with 150 gives OldSize 100 and Size 150.
                if (existingFile.OldSize == -1)
                    existingFile.OldSize = existingFile.Size;

                // Copies only Name, ID, State, Size and ModifyDate; SourcePath, OldSourcePath and
                // the old dates of the stored entry stay as first recorded.
                this.CopyProperties(file, existingFile);

                return existingFile;
            }

            // A new entry starts with OldSize -1, whatever the event supplied; RescanSize turns it
            // into 0 if no later event for the file arrives.
            file.OldSize = -1;
            // Type and short name are set only here, on first insertion.
            file.Type = GetFileType(file.FullPath);
            file.ShortName = FileUtils.GetShortName(file.FullPath);
            dir.AddFile(file);

            return file;
        }

        /// <summary>
        /// Adds directory to the diff structure
        /// </summary>
        /// <param name="path">undefined if root dir</param>
        /// <param name="dir"></param>
        private TDirectory AddDir(string path, TDirectory dir, string filesPath = null)
        {
            // dirs is the list the directory is looked up in and removed from: the drive list for
            // a root, otherwise the parent's subdirectories. parentDir stays null for a root, so
            // the pruning below never runs there.
            List<TDirectory> dirs;
            TDirectory parentDir = null;

            // if directory has no parent, then load drives, otherwise load the parent.
            if (path == null)
            {
                dirs = difffile.LocalDrives.Drives;
            }
            else
            {
                // path is the parent's full path; path2 and name split it again so the parent
                // itself can be created, e.g. parent C:\a\b gives path2 C:\a and name b.
                var path2 = GetPath(path);
                var name = GetName(path);

                parentDir = this.difffile.LocalDrives.FindDirectoryByPath(path);

                // if if does not exist, then create it
                if (parentDir == null)
                {
                    TDirectory dir2 = new TDirectory();
                    dir2.Name = name;
                    dir2.ID = name.ToLower();
                    dir2.State = State.Existing;

                    parentDir = this.AddDir(path2, dir2);
                }

                // now we have parentDir loaded, so we load subdirs
                dirs = parentDir.SubDirectories;
            }

            // search for child dir
            var existingDirs = dirs.Where(x => string.Compare(x.Name, dir.Name, true) == 0);
            if (existingDirs.Count() > 0)
            {
                TDirectory existingDir = existingDirs.First();

                // removing new dirs
                if (existingDir.State == State.New)
                {
                    // A New directory that is deleted again is removed together with its contents,
                    // and empty ancestors that are not New are pruned as in AddFile.
                    if (dir.State == State.Deleted)
                    {
                        // remove the current dir
                        dirs.RemoveAll(x => string.Compare(x.Name, dir.Name, true) == 0);

                        // removes empty dirs
                        while (parentDir != null && parentDir.State != State.New && parentDir.Files.Count == 0 && parentDir.SubDirectories.Count == 0)
                        {
                            string subDirName = parentDir.Name;
                            parentDir = parentDir.ParentDirectory;
                            if (parentDir != null)
                                parentDir.SubDirectories.RemoveAll(x => string.Compare(x.Name, subDirName, true) == 0);
                        }

                        // returns null, because the added file is not added anymore, so lastWrittenFile will not be used.
                        return null;
                    }
                }

                if (existingDir.State == State.New && dir.State == State.Existing)
                {
                    // do not replace
                }
                else
                {
                    existingDir.State = dir.State;
                }

                // Copies Name, ID and State from the incoming directory onto the stored one.
                this.CopyProperties(dir, existingDir);

                // a directory moved in place of one already in the tree is filled as well
                if (filesPath != null)
                    FillDirectory(filesPath, existingDir.FullPath);

                return existingDir;
            }

            // directory is fine, so create only it
            if (path == null)
            {
                // A root directory becomes a drive keyed by the first character of its name, so C:
                // maps to drive C. The drive is set to Existing whatever state the incoming
                // directory had.
                difffile.LocalDrives.CreateDrive(dir.Name[0]);
                var drive = difffile.LocalDrives.FindDirectoryByPath(dir.Name);
                drive.State = State.Existing;
                drive.ShortName = FileUtils.GetShortName(drive.FullPath);
                return drive;
            }

            parentDir.AddDirectory(dir);
            dir.ShortName = FileUtils.GetShortName(dir.FullPath);

            // if we need to fill dir (by files that were moved into it)
            if (filesPath != null)
            {
                // Done once the directory is inserted, so the recursive AddDir and AddFile calls
                // in FillDirectory find it instead of creating it a second time.
                FillDirectory(filesPath, path + @"\" + dir.Name);
            }
            return dir;
        }

        /// <summary>
        /// Converts a registry value event into a TRegValue. Type codes above REG_QWORD (11) are
        /// skipped because they have no member in the data type enumeration used by the cast.
        /// </summary>
        private void PreAddValue(RegistryEvent ev)
        {
            if (Configuration.IsRegistryExcluded(ev.keyName))
                return;

            if (ev.valueData.type > (uint)EnumDataType.RegistryDataType.REG_QWORD)
                return;

            TRegValue value = new TRegValue();
            value.Name = ev.valueName;
            value.ID = value.Name.ToLower();
            value.RegType = (EnumDataType.RegistryDataType)ev.valueData.type;
            if (ev.valueData.isChecksum)
            {
                // Checksums are stored as uppercase hex without padding, e.g. 255 gives FF.
                value.Checksum = ev.valueData.checksum.ToString("X");
            }
            else
            {
                value.IsEncoded = ev.valueData.encoded;
                value.XmlValue = ev.valueData.data;
            }

            // Origin data is used only when the event carries it. For creations and modifications
            // it fills the Old* fields; for a deletion it replaces the current fields, so a
            // deleted value records what it held before.
            if (ev.originData.data != null)
            {
                if (ev.type != RegistryEvent.EventType.VALUE_DELETED)
                {
                    value.OldRegType = (EnumDataType.RegistryDataType)ev.originData.type;
                    if (ev.originData.isChecksum)
                    {
                        value.OldChecksum = ev.originData.checksum.ToString("X");
                    }
                    else
                    {
                        value.OldIsEncoded = ev.originData.encoded;
                        value.OldXmlValue = ev.originData.data;
                    }
                }
                else
                {
                    value.RegType = (EnumDataType.RegistryDataType)ev.originData.type;
                    if (ev.originData.isChecksum)
                    {
                        value.Checksum = ev.originData.checksum.ToString("X");
                    }
                    else
                    {
                        value.IsEncoded = ev.originData.encoded;
                        value.XmlValue = ev.originData.data;
                    }
                }
            }
            switch (ev.type)
            {
                case RegistryEvent.EventType.VALUE_CREATED:
                    value.State = State.New;
                    break;
                case RegistryEvent.EventType.VALUE_MODIFIED:
                    value.State = State.Existing;
                    break;
                case RegistryEvent.EventType.VALUE_DELETED:
                    value.State = State.Deleted;
                    break;
            }

            // Only the key path is passed; AddValue creates the key chain if it is not yet in the
            // tree.
            this.AddValue(ev.keyName, value);
        }

        private void PreAddKey(RegistryEvent ev)
        {
            if (Configuration.IsRegistryExcluded(ev.keyName))
                return;

            TRegKey key = new TRegKey();
            key.Name = GetName(ev.keyName);
            key.ID = key.Name.ToLower();

            switch (ev.type)
            {
                case RegistryEvent.EventType.KEY_CREATED:
                    key.State = State.New;
                    break;

                // A rename becomes a New key named newKeyName under the same parent, filled by
                // FillKey from the live registry and from the old key's tracked content, followed
                // by the old key as Deleted.
                case RegistryEvent.EventType.KEY_RENAMED:
                    key.State = State.Deleted;

                    string path = GetPath(ev.keyName);

                    TRegKey key2 = new TRegKey();
                    // newKeyName is taken as the bare name, without being split like keyName.
                    key2.Name = ev.newKeyName;
                    key2.ID = ev.newKeyName.ToLower();
                    key2.State = State.New;

                    this.AddKey(path, key2, ev.keyName);
                    break;

                case RegistryEvent.EventType.KEY_DELETED:
                    key.State = State.Deleted;
                    break;
            }

            // Runs after the renamed copy, so a New source key is removed only once its content
            // has been carried over.
            this.AddKey(GetPath(ev.keyName), key);
        }

        /// <summary>
        /// Places a value under the key at path and creates missing keys as Existing. A stored
        /// value of the same name, compared ignoring case, is replaced by the incoming object
        /// rather than updated, so its earlier Old* data does not carry over. A New value that is
        /// deleted again is removed instead, together with empty ancestor keys that are not New.
        /// </summary>
        private TRegValue AddValue(string path, TRegValue value, string oldValueName = null)
        {
            // dir cannot be null
            if (path == null)
                throw new SystemMonitoringException("Values cannot be added to registry root.");

            // find dir
            var key = this.FindKeyByPath(path);

            // if not exists, then create it
            if (key == null)
            {
                var path2 = GetPath(path);
                var name = GetName(path);

                TRegKey key2 = new TRegKey();
                key2.Name = name;
                key2.ID = name.ToLower();
                key2.State = State.Existing;

                key = this.AddKey(path2, key2);
            }

            // find value, if it exists, we have to apply changes
            string valueName = oldValueName == null ? value.Name : oldValueName;
            var existingValues =
                key.Values.Where(x => string.Compare(x.Name, valueName, true) == 0);
            if (existingValues.Count() > 0)
            {
                TRegValue existingValue = existingValues.First();

                if (existingValue.State == State.New)
                {
                    if (value.State == State.Deleted)
                    {
                        key.Values.RemoveAll(x => string.Compare(x.Name, valueName, true) == 0);

                        // removes empty dirs
                        while (key != null && key.State != State.New && key.Values.Count == 0 && key.SubKeys.Count == 0)
                        {
                            string subKeyName = key.Name;
                            key = key.ParentKey;
                            if (key != null)
                                key.SubKeys.RemoveAll(x => string.Compare(x.Name, subKeyName, true) == 0);
                        }

                        // returns null, because the added file is not added anymore, so lastWrittenFile will not be used.
                        return null;
                    }
                    // An Existing change to a value created in this session keeps it New.
                    if (value.State == State.Existing)
                    {
                        value.State = State.New;
                    }
                }
                
                // Removes the stored value before the incoming one is appended.
                key.Values.RemoveAll(x => string.Compare(x.Name, valueName, true) == 0);
            }
            key.AddValue(value);
            return value;
        }

        /// <summary>
        /// Works like AddDir for keys: a null path means a root key in difffile.Registry, otherwise
        /// missing parents are created as Existing. Same-named keys are combined through
        /// CopyProperties, and a New key deleted again is removed along with empty ancestors that
        /// are not New. Unlike drives, root keys are added as given, with their own state.
        /// </summary>
        private TRegKey AddKey(string path, TRegKey key, string valuesPath = null)
        {
            List<TRegKey> keys;
            TRegKey parentKey = null;

            // if directory has no parent, then load drives, otherwise load the parent.
            if (path == null)
            {
                keys = difffile.Registry.RootKeys;
            }
            else
            {
                var path2 = GetPath(path);
                var name = GetName(path);

                parentKey = this.FindKeyByPath(path);

                // if if does not exist, then create it
                if (parentKey == null)
                {
                    TRegKey key2 = new TRegKey();
                    key2.Name = name;
                    key2.ID = name.ToLower();
                    key2.State = State.Existing;

                    parentKey = this.AddKey(path2, key2);
                }

                // now we have parentDir loaded, so we load subdirs
                keys = parentKey.SubKeys;
            }

            // search for child dir
            var existingKeys = keys.Where(x => string.Compare(x.Name, key.Name, true) == 0);
            if (existingKeys.Count() > 0)
            {
                TRegKey existingKey = existingKeys.First();

                // removing new dirs
                if (existingKey.State == State.New)
                {
                    if (key.State == State.Deleted)
                    {
                        // remove the current dir
                        keys.RemoveAll(x => string.Compare(x.Name, key.Name, true) == 0);

                        // removes empty dirs
                        while (parentKey != null && parentKey.State != State.New && parentKey.Values.Count == 0 && parentKey.SubKeys.Count == 0)
                        {
                            string subKeyName = parentKey.Name;
                            parentKey = parentKey.ParentKey;
                            if (parentKey != null)
                                parentKey.SubKeys.RemoveAll(x => string.Compare(x.Name, subKeyName, true) == 0);
                        }

                        // returns null, because the added file is not added anymore, so lastWrittenFile will not be used.
                        return null;
                    }
                }

                if (existingKey.State == State.New && key.State == State.Existing)
                {
                    // do not replace
                }
                else
                {
                    existingKey.State = key.State;
                }

                this.CopyProperties(key, existingKey);

                // a key renamed in place of one already in the tree is filled as well
                if (valuesPath != null)
                    FillKey(valuesPath, existingKey.FullPath);

                return existingKey;
            }

            // directory is fine, so create only it
            if (path == null)
            {
                difffile.Registry.AddKey(key);
            }
            else
            {
                parentKey.AddKey(key);
            }

            // if we need to fill dir (by files that were moved into it)
            if (valuesPath != null)
            {
                // Runs once the key is inserted, so the nested AddKey/AddValue calls find it
                // instead of creating it a second time.
                FillKey(valuesPath, path + @"\" + key.Name);
            }
            return key;
        }

        //moves files and folders from source to destination folder
        private void FillDirectory(string source, string destination)
        {
            // Fills destination from two places: what is on disk at destination now, added as New,
            // and the entries tracked under source that are not Deleted, copied with their states.
            // Errors while listing directories are logged and skipped; for files only a missing
            // directory is caught, and other errors go up to AddEvent.
            ZlpDirectoryInfo destDir = new ZlpDirectoryInfo(destination);

            try
            {
                // Each live subdirectory is added and then filled recursively with matching paths,
                // e.g. source C:\old\sub and destination C:\new\sub.
                foreach (ZlpDirectoryInfo subDir in destDir.GetDirectories())
                {
                    TDirectory dir = new TDirectory();
                    dir.Name = subDir.Name;
                    dir.ID = subDir.Name.ToLower();
                    dir.State = State.New;
                    AddDir(destination, dir);
                    FillDirectory(source + @"\" + subDir.Name, destination + @"\" + subDir.Name);
                }
            }
            catch (DirectoryNotFoundException)
            {
                Logger.Log(LogLevel.ERROR, "Error moving directory. Directory not found: {0}", destDir.FullName);
            }
            catch (UnauthorizedAccessException)
            {
                Logger.Log(LogLevel.ERROR, "Error moving directory. Access denied to {0}", destDir.FullName);
            }
            catch (System.Security.SecurityException)
            {
                Logger.Log(LogLevel.ERROR, "Error moving directory. Access denied to {0}", destDir.FullName);
            }

            try
            {
                foreach (ZlpFileInfo subFile in destDir.GetFiles())
                {
                    TFile file = new TFile();
                    file.Name = subFile.Name;
                    file.ID = subFile.Name.ToLower();
                    file.State = State.New;
                    file.SourcePath = subFile.FullName;
                    // The pattern ssmmHHddMMyyyy gives seconds, minutes, 24-hour hours, day, month
                    // and four-digit year, with no separators.
                    file.ModifyDate = subFile.LastWriteTime.ToString("ssmmHHddMMyyyy");
                    file.Size = subFile.Length;
                    file.Type = FileType.UNKNOWN;
                    // Files found on disk become New with their live size; AddFile replaces the
                    // UNKNOWN type with its own GetFileType result when it inserts the file.
                    AddFile(destination, file);
                }
            }
            catch (DirectoryNotFoundException)
            {
                Logger.Log(LogLevel.ERROR, "Error moving directory. Directory not found: {0}", destDir.FullName);
            }

            // Then whatever was tracked under the source is carried over, skipping Deleted
            // entries. AddDir and AddFile combine by name, so entries already added from disk are
            // updated, not duplicated.
            var sourceDir = difffile.LocalDrives.FindDirectoryByPath(source);
            var destinationDir = difffile.LocalDrives.FindDirectoryByPath(destination);
            if(sourceDir != null && destinationDir != null)
            {
                foreach (TDirectory sourceSubDir in sourceDir.SubDirectories)
                {
                    if (sourceSubDir.State != State.Deleted)
                    {
                        TDirectory currentDir = new TDirectory();
                        currentDir.Name = sourceSubDir.Name;
                        currentDir.ID = sourceSubDir.ID;
                        currentDir.State = sourceSubDir.State;
                        AddDir(destinationDir.FullPath, currentDir);
                        FillDirectory(sourceDir.FullPath + @"\" + sourceSubDir.Name, destinationDir.FullPath + @"\" + sourceSubDir.Name);
                    }
                }

                foreach (TFile sourceSubFile in sourceDir.Files)
                {
                    if (sourceSubFile.State != State.Deleted)
                    {
                        TFile currentFile = new TFile();
                        currentFile.Name = sourceSubFile.Name;
                        currentFile.ID = sourceSubFile.ID;
                        currentFile.State = sourceSubFile.State;
                        currentFile.SourcePath = sourceSubFile.SourcePath;
                        currentFile.ModifyDate = sourceSubFile.ModifyDate;
                        currentFile.OldModifyDate = sourceSubFile.OldModifyDate;
                        currentFile.Size = sourceSubFile.Size;
                        currentFile.OldSize = sourceSubFile.OldSize;
                        currentFile.Type = sourceSubFile.Type;
                        AddFile(destinationDir.FullPath, currentFile);
                    }
                }
            }
        }

        #region registry work

        /// <summary>
        /// Maps the first path segment, compared in upper case, to a RegistryHive, e.g.
        /// hkey_local_machine\Software gives LocalMachine. Any other name throws, and a path
        /// without a backslash makes GetBaseKey throw first.
        /// </summary>
        private RegistryHive String2RegistryHive(string path)
        {
            string baseKey = GetBaseKey(path);
            switch (baseKey.ToUpper())
            {
                case "HKEY_CURRENT_USER":
                    return RegistryHive.CurrentUser;

                case "HKEY_USERS":
                    return RegistryHive.Users;

                case "HKEY_LOCAL_MACHINE":
                    return RegistryHive.LocalMachine;

                case "HKEY_CLASSES_ROOT":
                    return RegistryHive.ClassesRoot;

                case "HKEY_CURRENT_CONFIG":
                    return RegistryHive.CurrentConfig;

                case "HKEY_DYN_DATA":
                    return RegistryHive.DynData;

                case "HKEY_PERFORMANCE_DATA":
                    return RegistryHive.PerformanceData;

                default:
                    throw new Exception(string.Format("Error converting base key: {0}", baseKey));
            }
        }

        private string GetBaseKey(string path)
        {
            // Returns the text before the first backslash; when there is none IndexOf gives -1 and
            // Substring throws.
            return path.Substring(0, path.IndexOf('\\'));
        }

        private string GetRelativeKeyPath(string key)
        {
            // Returns the text after the first backslash, e.g. HKEY_USERS\X\Software gives
            // X\Software; with no backslash IndexOf gives -1 and the whole string comes back.
            key = key.Substring(key.IndexOf('\\') + 1);
            return key;
        }

        //получение контрольной суммы
        private static string CreateCheckSum(byte[] bytes)
        {
            // XORs all bytes into one value, so the result is at most 0xFF, printed as 16
            // uppercase hex digits: bytes 0x12 and 0x34 give 0x26, shown as 0000000000000026.
            var checkSum = 0;
            for (var i = 0; i < bytes.Length; i++)
            {
                checkSum ^= bytes[i];
            }
            return checkSum.ToString("X16");
        }

        private static string FormatByStringPattern(string strFrom, out bool isEnc)
        {
            string result;
            // Any character outside the allowed set (word characters, whitespace and the listed
            // punctuation) switches the whole string to Base64 of its UTF-16 bytes, with isEnc
            // true. For example C:\Temp stays as it is, while a<b is encoded because < is not
            // listed.
            var charsNameReg = new Regex(@"[^\w\s\t\[\]~\.\,\;\:\\\^{}_\-+=`!@#$%*\(\)?/""|]+");

            if (charsNameReg.Match(strFrom).Success)
            {
                result = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(strFrom));
                isEnc = true;
            }
            else
            {
                isEnc = false;
                result = strFrom;
            }
            return result;
        }

        private TRegValue GetValue(RegistryKey regKey, string valueName)
        {
            // Reads one live value into a New TRegValue. Short text goes into XmlValue,
            // Base64-encoded when FormatByStringPattern says so. Binary data, long strings and
            // kinds .NET reports as Unknown are stored only as a checksum. After a read error the
            // partly filled value is still returned.
            TRegValue regVal = new TRegValue();
            regVal.Name = valueName;
            regVal.ID = valueName.ToLower();
            regVal.State = State.New;

            string text = string.Empty;
            var isEncoded = false;
            try
            {
                var valueKind = regKey.GetValueKind(valueName);
                switch (valueKind)
                {
                    case RegistryValueKind.Binary:
                        regVal.RegType = EnumDataType.RegistryDataType.REG_BINARY;
                        regVal.Checksum = CreateCheckSum(((byte[])regKey.GetValue(valueName)));
                        break;

                    case RegistryValueKind.DWord:
                        regVal.RegType = EnumDataType.RegistryDataType.REG_DWORD;
                        // DWord and QWord values become their decimal text through string
                        // concatenation.
                        text = regKey.GetValue(valueName) + "";
                        break;

                    case RegistryValueKind.QWord:
                        regVal.RegType = EnumDataType.RegistryDataType.REG_QWORD;
                        text = regKey.GetValue(valueName) + "";
                        break;

                    case RegistryValueKind.ExpandString:
                        regVal.RegType = EnumDataType.RegistryDataType.REG_EXPAND_SZ;
                        // DoNotExpandEnvironmentNames keeps references such as %SystemRoot%
                        // unexpanded, so the stored text is the raw data.
                        text = (string)regKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);

                        // Strings longer than SnapshotConfiguration.MaxRegStringVal are kept only
                        // as a checksum of their UTF-16 bytes and get no XmlValue.
                        if (text.Length > SnapshotConfiguration.MaxRegStringVal)
                        {
                            regVal.Checksum = CreateCheckSum(System.Text.Encoding.Unicode.GetBytes(text));
                            text = string.Empty;
                        }
                        else
                        {
                            text = FormatByStringPattern(text, out isEncoded);
                        }
                        break;

                    case RegistryValueKind.MultiString:
                        regVal.RegType = EnumDataType.RegistryDataType.REG_MULTI_SZ;
                        string[] strings = (String[])regKey.GetValue(valueName);

                        for (var i = 0; i < strings.Length; i++)
                        {
                            // Items are joined with [~] between them, after brackets are
                            // rewritten: a ] becomes [\]], and a [ becomes [\[], which the second
                            // Replace then turns into [\[[\]]. Example: items a and b give a[~]b.
                            var strVal = strings[i].Replace("[", "[\\[]").Replace("]", "[\\]]");
                            if (i != 0)
                            {
                                text += "[~]";
                            }
                            text += strVal;
                        }

                        if (text.Length > SnapshotConfiguration.MaxRegStringVal)
                        {
                            regVal.Checksum = CreateCheckSum(System.Text.Encoding.Unicode.GetBytes(text));
                            text = string.Empty;
                        }
                        else
                        {
                            text = FormatByStringPattern(text, out isEncoded);
                        }
                        break;

                    // Kinds .NET reports as Unknown are read through native registry calls. The
                    // hive name picks the handle constant, and a name not listed keeps the same
                    // constant as the HKEY_LOCAL_MACHINE case.
                    case RegistryValueKind.Unknown:

                        var subKeyPath = regKey.Name.Substring(regKey.Name.IndexOf('\\') + 1);
                        var hiveName = regKey.Name.Substring(0, regKey.Name.IndexOf('\\'));
                        var hiveHandle = new UIntPtr(0x80000002);
                        switch (hiveName.ToUpper())
                        {
                            case "HKEY_LOCAL_MACHINE":
                                hiveHandle = new UIntPtr(0x80000002);
                                break;
                            case "HKEY_CURRENT_USER":
                                hiveHandle = new UIntPtr(0x80000001);
                                break;
                            case "HKEY_USERS":
                                hiveHandle = new UIntPtr(0x80000003);
                                break;

                        }
                        UIntPtr keyHandle;
                        int result = Win32Api.RegOpenKeyEx(hiveHandle, subKeyPath, 0, 1, out keyHandle);
                        if (result == 0)
                        {
                            uint lpType;
                            // The buffer holds 4096 bytes. When the query returns nonzero, for
                            // example for larger data, the value gets no checksum and keeps its
                            // default type.
                            uint lpcbData = 4096;
                            var bytesVal = new Byte[lpcbData];
                            result = Win32Api.RegQueryValueEx(keyHandle, valueName, 0, out lpType, bytesVal, ref lpcbData);
                            if (result == 0)
                            {
                                // The buffer is trimmed to the byte count the query reported, so
                                // the checksum covers only the data; the type is cut to its low
                                // byte before the cast.
                                Array.Resize<byte>(ref bytesVal, (int)lpcbData);
                                regVal.Checksum = CreateCheckSum(bytesVal);
                                regVal.RegType = (EnumDataType.RegistryDataType)(byte)lpType;
                            }
                            // The native handle is closed whether or not the query succeeded.
                            Win32Api.RegCloseKey(keyHandle);
                        }
                        break;

                    default:
                        regVal.RegType = EnumDataType.RegistryDataType.REG_SZ;
                        text = (string)regKey.GetValue(valueName);

                        if (text.Length > SnapshotConfiguration.MaxRegStringVal)
                        {
                            regVal.Checksum = CreateCheckSum(System.Text.Encoding.Unicode.GetBytes(text));
                            text = string.Empty;
                        }
                        else
                        {
                            text = FormatByStringPattern(text, out isEncoded);
                        }
                        break;
                }
                // Empty text, including text cleared after a checksum replaced it, leaves XmlValue
                // unset.
                if (!string.IsNullOrEmpty(text)) regVal.XmlValue = text;
                if (isEncoded)
                    regVal.IsEncoded = true;

            }
            catch (UnauthorizedAccessException ex)
            {
                // Access errors log a warning, and other errors log the message and stack trace;
                // neither stops FillKey from adding the value.
                Logger.Log(LogLevel.WARNING, ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.ERROR, ex.Message + "\n" + ex.StackTrace);
            }
            return regVal;
        }

        /// <summary>
        /// Registry counterpart of FillDirectory: adds the live subkeys and values at destination
        /// as New, then copies tracked, non-deleted entries from the source key. Read errors are
        /// logged, a key missing from the live registry adds nothing, and the tracked copy still
        /// runs.
        /// </summary>
        private void FillKey(string source, string destination)
        {
            // Opening the base key runs String2RegistryHive, which throws for an unknown hive;
            // this is outside the try blocks, so the exception reaches AddEvent. OpenSubKey
            // returns null for a missing key, and the ?? below turns that into empty lists.
            RegistryKey bsKey = RegistryKey.OpenBaseKey(String2RegistryHive(destination), RegistryView.Default);
            RegistryKey regKey = bsKey.OpenSubKey(GetRelativeKeyPath(destination));
            try
            {
                foreach (string subKeyName in regKey?.GetSubKeyNames() ?? new string[0])
                {
                    TRegKey key = new TRegKey();
                    key.Name = subKeyName;
                    key.ID = subKeyName.ToLower();
                    key.State = State.New;
                    AddKey(destination, key);
                    // Each live subkey is added as New and then filled recursively with the
                    // matching source and destination paths.
                    FillKey(source + @"\" + subKeyName, destination + @"\" + subKeyName);
                }
            }
            catch (ObjectDisposedException)
            {
                Logger.Log(LogLevel.ERROR, "Error moving key. Key is closed: {0}", regKey.Name);
            }
            catch (UnauthorizedAccessException)
            {
                Logger.Log(LogLevel.ERROR, "Error moving key. Access denied to {0}", regKey.Name);
            }
            catch (System.IO.IOException)
            {
                Logger.Log(LogLevel.ERROR, "Error moving key. Access denied to {0}", regKey.Name);
            }
            catch (System.Security.SecurityException)
            {
                Logger.Log(LogLevel.ERROR, "Error moving key. Access denied to {0}", regKey.Name);
            }

            try
            {
                foreach (string valueName in regKey?.GetValueNames() ?? new string[0])
                {
                    // AddValue replaces a value of the same name, so a later tracked copy from the
                    // source overrides this live read.
                    AddValue(destination, GetValue(regKey, valueName));
                }
            }
            catch (ObjectDisposedException)
            {
                Logger.Log(LogLevel.ERROR, "Error moving value. Key is closed: {0}", regKey.Name);
            }
            catch (UnauthorizedAccessException)
            {
                Logger.Log(LogLevel.ERROR, "Error moving value. Access denied to {0}", regKey.Name);
            }
            catch (System.IO.IOException)
            {
                Logger.Log(LogLevel.ERROR, "Error moving value. Access denied to {0}", regKey.Name);
            }
            catch (System.Security.SecurityException)
            {
                Logger.Log(LogLevel.ERROR, "Error moving value. Access denied to {0}", regKey.Name);
            }
            // Both handles are closed before the tracked source is walked, so the recursion below
            // holds no open key from this level.
            regKey?.Close();
            bsKey.Close();

            // Copies each subkey and value tracked under source that is not Deleted, keeping its
            // state and old data; AddKey combines same-named keys and AddValue replaces same-named
            // values.
            var sourceKey = this.FindKeyByPath(source);
            var destinationKey = this.FindKeyByPath(destination);
            if (sourceKey != null && destinationKey != null)
            {
                foreach (TRegKey sourceSubKey in sourceKey.SubKeys)
                {
                    if (sourceSubKey.State != State.Deleted)
                    {
                        TRegKey currentKey = new TRegKey();
                        currentKey.Name = sourceSubKey.Name;
                        currentKey.ID = sourceSubKey.ID;
                        currentKey.State = sourceSubKey.State;
                        AddKey(destinationKey.FullPath, currentKey);
                        FillKey(sourceKey.FullPath + @"\" + sourceSubKey.Name, destinationKey.FullPath + @"\" + sourceSubKey.Name);
                    }
                }

                foreach (TRegValue sourceValue in sourceKey.Values)
                {
                    if (sourceValue.State != State.Deleted)
                    {
                        TRegValue currentValue = new TRegValue();
                        currentValue.Name = sourceValue.Name;
                        currentValue.ID = sourceValue.ID;
                        currentValue.State = sourceValue.State;
                        currentValue.IsEncoded = sourceValue.IsEncoded;
                        currentValue.Checksum = sourceValue.Checksum;
                        currentValue.RegType = sourceValue.RegType;
                        currentValue.XmlValue = sourceValue.XmlValue;
                        currentValue.OldIsEncoded = sourceValue.OldIsEncoded;
                        currentValue.OldChecksum = sourceValue.OldChecksum;
                        currentValue.OldRegType = sourceValue.OldRegType;
                        currentValue.OldXmlValue = sourceValue.OldXmlValue;
                        AddValue(destinationKey.FullPath, currentValue);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the parent recursively down from the root keys, then matches the last segment
        /// ignoring case; e.g. HKEY_CURRENT_USER\Software\X looks up HKEY_CURRENT_USER among
        /// RootKeys, then Software, then X. Returns null as soon as any level is missing and
        /// creates nothing.
        /// </summary>
        private TRegKey FindKeyByPath(string path)
        {
            if (path == null)
                return null;

            // find previous key
            IEnumerable<TRegKey> parent;
            var prevPath = GetPath(path);
            if (prevPath == null)
            {
                parent = difffile.Registry.RootKeys;
            }
            else
            {
                TRegKey prevKey = this.FindKeyByPath(prevPath);
                if (prevKey == null)
                    return null;
                parent = prevKey.SubKeys;
            }

            // find directory based on parent
            string name = GetName(path);
            foreach (TRegKey key in parent)
            {
                if (string.Compare(key.Name, name, true) == 0)
                    return key;
            }

            return null;
        }
        #endregion

        #region helpers
        /// <summary>
        /// Copies only the listed public properties of the four tree types, chosen by the
        /// destination's simple type name; all other properties keep their values. Objects of
        /// different runtime types throw SystemMonitoringException, and a type missing from the
        /// table makes the dictionary lookup throw.
        /// </summary>
        private void CopyProperties(object source, object destination)
        {
            if (source.GetType() != destination.GetType())
                throw new SystemMonitoringException("Try to copy properties of different typed objects failed");

            // TFile also gets Size and ModifyDate, and TRegValue its current data fields; no Old*
            // field is ever copied.
            Dictionary<string, List<string>> properties = new Dictionary<string, List<string>>
            {
                { "TFile", new List<string>() { "Name", "ID", "State", "Size", "ModifyDate" } },
                { "TDirectory", new List<string>() { "Name", "ID", "State" } },
                { "TRegValue", new List<string>() { "Name", "ID", "State", "RegType", "XmlValue", "IsEncoded", "Checksum" } },
                { "TRegKey", new List<string>() { "Name", "ID", "State" } }
            };

            var type = destination.GetType().Name;
            foreach (System.ComponentModel.PropertyDescriptor prop in System.ComponentModel.TypeDescriptor.GetProperties(destination))
            {
                if (properties[type].IndexOf(prop.Name) > -1)
                {
                    prop.SetValue(destination, prop.GetValue(source));
                }
            }
        }

        /// <summary>
        /// Splits on backslashes, drops empty segments and returns the last one: C:\a\b.txt gives
        /// b.txt, and C:\a\ with its trailing backslash gives a. Null, or a string made only of
        /// backslashes, gives null.
        /// </summary>
        private string GetName(string FullPath)
        {
            if (FullPath == null)
                return null;

            var path = FullPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (path.Length == 0)
                return null;

            return path.Last();
        }

        /// <summary>
        /// Rejoins all but the last segment: C:\a\b.txt gives C:\a. A single segment such as C:
        /// gives null, which the Add methods read as a root. Doubled or leading backslashes are
        /// lost, so \\server\share\f gives server\share.
        /// </summary>
        private string GetPath(string FullPath)
        {
            if (FullPath == null)
                return null;

            var path = FullPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (path.Length <= 1)
                return null;

            return string.Join(@"\", path, 0, path.Length - 1);
        }
        #endregion
    }
}

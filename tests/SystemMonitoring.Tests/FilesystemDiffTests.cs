/*
 * Checks the difference file that the queue writes for file system events. Each test builds real
 * files in a fresh folder and adds events in the order the driver reports them. It then stops the
 * monitor, which saves the file, and looks up TFile, TDirectory and permission entries by name.
 * The tests expect new and written files to carry the size of the file on disk, and deleted files
 * to carry the size from their event. Two tests work below the queue: one parses raw driver
 * records from unmanaged memory, and one turns SDDL strings into security descriptors for
 * SECURITYSET events.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Xml.Linq;
using Xunit;
using EventType = SystemMonitoring.FilesystemMonitoring.FilesystemEvent.EventType;

namespace SystemMonitoring.Tests
{
    /// <summary>
    /// File system events, as the driver's parser makes them, turned into a difference file.
    /// </summary>
    public class FilesystemDiffTests
    {
        [Fact]
        public void FileChangesAreSavedWithTheirStatesAndSizes()
        {
            // DiffFileRun empties a folder of its own under Root for each test, so runs do not see
            // each other's files.
            var run = new DiffFileRun("changes");
            run.File("app/a.txt", "hello");
            run.File("app/conf.ini", "[s]");
            run.File("existing.txt", "1234567");
            System.IO.File.WriteAllText(Path.Combine(run.IniDir, "conf.ini"), "[s]");

            run.Add(EventType.CREATED, "app", isDirectory: true);
            run.Add(EventType.CREATED, "app/a.txt");
            run.Add(EventType.CREATED, "app/conf.ini");
            // A file created and deleted in the same run cancels out, so gone.txt must be absent
            // from the document.
            run.Add(EventType.CREATED, "gone.txt");
            run.Add(EventType.DELETED, "gone.txt");
            // A file that was written but never created stays Existing, and its Size is expected
            // to be the 7 bytes on disk, not the oldSize given here.
            run.Add(EventType.WRITTEN, "existing.txt", oldSize: 3);
            // old.txt never exists on disk, so the 4 from the event is its only size.
            run.Add(EventType.DELETED, "old.txt", size: 4);
            XDocument doc = run.Save();

            XElement a = DiffFileRun.Find(doc, "TFile", "a.txt");
            Assert.Equal("New", (string)a.Element("State"));
            Assert.Equal(5, (long)a.Element("Size"));
            // ShortName is expected to be the name in upper case, so a.txt gives A.TXT.
            Assert.Equal("A.TXT", (string)a.Element("ShortName"));
            // Only extensions listed in IniFilesExts give the type INI, so a .txt file is UNKNOWN.
            Assert.Equal("UNKNOWN", (string)a.Element("Type"));
            Assert.Equal("INI", (string)DiffFileRun.Find(doc, "TFile", "conf.ini").Element("Type"));
            Assert.Equal("New", (string)DiffFileRun.Find(doc, "TDirectory", "app").Element("State"));
            Assert.Null(DiffFileRun.Find(doc, "TFile", "gone.txt"));
            Assert.Equal("Existing", (string)DiffFileRun.Find(doc, "TFile", "existing.txt").Element("State"));
            Assert.Equal(7, (long)DiffFileRun.Find(doc, "TFile", "existing.txt").Element("Size"));
            Assert.Equal("Deleted", (string)DiffFileRun.Find(doc, "TFile", "old.txt").Element("State"));
            Assert.Equal(4, (long)DiffFileRun.Find(doc, "TFile", "old.txt").Element("Size"));
            // The run's own folder is listed as Existing because it holds the new entries.
            Assert.Equal("Existing", (string)DiffFileRun.Find(doc, "TDirectory", "changes").Element("State"));

            // Files of the ini type are expected to be copied into txt_files beside the difference
            // file, and the document names that folder as OriginalFilesDir.
            string txtFiles = Path.Combine(Path.GetDirectoryName(run.DiffFileName), "txt_files");
            Assert.Equal(txtFiles, (string)doc.Root.Element("LocalDrives").Element("OriginalFilesDir"));
            Assert.True(System.IO.File.Exists(Path.Combine(txtFiles, "conf.ini")));
        }

        [Fact]
        public void LaterEventsMergeIntoTheEntryOfTheFile()
        {
            var run = new DiffFileRun("merges");
            run.File("a.txt", "12345");
            run.File("b.txt", "1");
            run.File("new.txt", "12");
            run.File("again.txt", "3");

            run.Add(EventType.WRITTEN, "a.txt");
            // b.txt is written now and again at the end, after entries for other files have been
            // added, so the later write must find this entry and not add a second one.
            run.Add(EventType.WRITTEN, "b.txt");
            run.Add(EventType.CREATED, "new.txt");
            // A write to a file created in this run leaves it New.
            run.Add(EventType.WRITTEN, "new.txt");
            // On the first merge the size seen first becomes the old size.
            run.Add(EventType.DELETED, "a.txt", size: 7);
            // A file made and removed again leaves no trace, nor do the folders it emptied.
            run.Add(EventType.CREATED, "made/sub/x.txt");
            run.Add(EventType.DELETED, "made/sub/x.txt");
            // A folder made while monitoring stays when what was made in it is removed.
            run.Add(EventType.CREATED, "kept", isDirectory: true);
            run.Add(EventType.CREATED, "kept/sub", isDirectory: true);
            run.Add(EventType.DELETED, "kept/sub", isDirectory: true);
            run.Add(EventType.CREATED, "kept/x.txt");
            run.Add(EventType.DELETED, "kept/x.txt");
            // A write to a file removed and made again reaches its new entry.
            run.Add(EventType.CREATED, "again.txt");
            run.Add(EventType.WRITTEN, "again.txt");
            run.Add(EventType.DELETED, "again.txt");
            run.Add(EventType.CREATED, "again.txt");
            // Added directly because Add cannot set ModifyDate; the string is passed through
            // unchanged and must come back exactly as given.
            run.Queue.AddEvent(new FilesystemMonitoring.FilesystemEvent
            {
                type = EventType.WRITTEN, filename = DiffFileRun.Win(run.File("again.txt")), ModifyDate = "00000001012026",
            });
            run.Add(EventType.WRITTEN, "b.txt");
            XDocument doc = run.Save();

            XElement fileA = DiffFileRun.Find(doc, "TFile", "a.txt");
            Assert.Equal("Deleted", (string)fileA.Element("State"));
            Assert.Equal(7, (long)fileA.Element("Size"));
            // 5 is a.txt's length on disk when it was first written; the Size of 7 comes from the
            // DELETED event.
            Assert.Equal(5, (long)fileA.Element("OldSize"));
            Assert.Equal("New", (string)DiffFileRun.Find(doc, "TFile", "new.txt").Element("State"));
            Assert.Equal("Existing", (string)DiffFileRun.Find(doc, "TFile", "b.txt").Element("State"));
            Assert.Null(DiffFileRun.Find(doc, "TFile", "x.txt"));
            Assert.Null(DiffFileRun.Find(doc, "TDirectory", "made"));
            Assert.Equal("New", (string)DiffFileRun.Find(doc, "TDirectory", "kept").Element("State"));
            // The date of the last write lands on the entry made by the second CREATED, not on the
            // entry that was deleted.
            Assert.Equal("00000001012026", (string)DiffFileRun.Find(doc, "TFile", "again.txt").Element("ModifyDate"));

            // The next run starts anew, and a write to the file written last reaches it.
            run.Impl.Start();
            // Save stopped the monitor, so Start begins a new difference file, and a write to
            // b.txt must still produce an Existing entry there.
            run.Add(EventType.WRITTEN, "b.txt");
            Assert.Equal("Existing", (string)DiffFileRun.Find(run.Save(), "TFile", "b.txt").Element("State"));
        }

        [Fact]
        public void MovesBecomeADeletedSourceAndANewTargetWithItsContents()
        {
            var run = new DiffFileRun("moves");
            run.File("b.txt", "abc");
            run.File("newdir/f1.txt", "1");
            run.File("newdir/sub/f2.txt", "22");
            run.File("replaced/r.txt", "333");

            // A file move gives two entries: the source a.txt as Deleted and the target b.txt as
            // New, with a size of 3 read from disk.
            run.Add(EventType.MOVED, "a.txt", newRelative: "b.txt");
            // For a folder move, the target's contents (f1.txt, sub and sub\f2.txt) are read from
            // disk and listed as New under newdir.
            run.Add(EventType.MOVED, "olddir", isDirectory: true, newRelative: "newdir");
            // A folder moved in place of one removed before brings its contents as well.
            run.Add(EventType.DELETED, "replaced", isDirectory: true);
            run.Add(EventType.MOVED, "staging", isDirectory: true, newRelative: "replaced");
            XDocument doc = run.Save();

            Assert.Equal("Deleted", (string)DiffFileRun.Find(doc, "TFile", "a.txt").Element("State"));
            Assert.Equal("New", (string)DiffFileRun.Find(doc, "TFile", "b.txt").Element("State"));
            Assert.Equal(3, (long)DiffFileRun.Find(doc, "TFile", "b.txt").Element("Size"));
            Assert.Equal("Deleted", (string)DiffFileRun.Find(doc, "TDirectory", "olddir").Element("State"));
            XElement newDir = DiffFileRun.Find(doc, "TDirectory", "newdir");
            Assert.Equal("New", (string)newDir.Element("State"));
            Assert.Equal("New", (string)DiffFileRun.Find(doc, "TFile", "f1.txt").Element("State"));
            Assert.Equal(2, (long)DiffFileRun.Find(doc, "TFile", "f2.txt").Element("Size"));
            Assert.Contains(newDir.Descendants("TDirectory"), d => (string)d.Element("Name") == "sub");
            // replaced was deleted earlier in the run; the move makes it New again, and r.txt's 3
            // bytes are read from disk.
            Assert.Equal("New", (string)DiffFileRun.Find(doc, "TDirectory", "replaced").Element("State"));
            Assert.Equal(3, (long)DiffFileRun.Find(doc, "TFile", "r.txt").Element("Size"));
        }

        /// <summary>
        /// SystemMonitoring.config excludes the folder "excluded" under DiffFileRun.Root.
        /// </summary>
        [Fact]
        public void EventsInExcludedFoldersAreLeftOut()
        {
            var run = new DiffFileRun("exclusions");
            // The excluded folder sits beside the run's folder under Root, so the events below
            // reach it through "../".
            DiffFileRun.Fresh(Path.Combine(DiffFileRun.Root, "excluded"));
            run.File("in.txt", "1");

            run.Add(EventType.CREATED, "../excluded/x.txt");
            run.Add(EventType.SECURITYSET, "../excluded/x.txt");
            // A move out of an excluded folder keeps only its target half, so in.txt appears as
            // New.
            run.Add(EventType.MOVED, "../excluded/in.txt", newRelative: "in.txt");
            XDocument doc = run.Save();

            Assert.Null(DiffFileRun.Find(doc, "TFile", "x.txt"));
            Assert.Null(DiffFileRun.Find(doc, "TDirectory", "excluded"));
            // The absence of any PermissionObjectFile shows that the SECURITYSET in the excluded
            // folder was dropped.
            Assert.Empty(doc.Descendants("PermissionObjectFile"));
            Assert.Equal("New", (string)DiffFileRun.Find(doc, "TFile", "in.txt").Element("State"));
        }

        [Fact]
        public void PermissionsKeepTheFirstOldAndTheLastNewSecurity()
        {
            var run = new DiffFileRun("permissions");
            // f.txt changes twice, and the document must keep the old DACL of the first change and
            // the new DACL of the last, so the middle DACL appears in neither.
            run.Queue.AddEvent(SecuritySet(run, "f.txt", "(A;;0x1200a9;;;WD)", "(A;;0x1301bf;;;WD)"));
            run.Queue.AddEvent(SecuritySet(run, "f.txt", "(A;;0x1301bf;;;WD)", "(A;;0x1f01ff;;;WD)"));
            // same.txt's old and new DACLs are equal, and the Single calls below expect it to
            // leave no permission entry.
            run.Queue.AddEvent(SecuritySet(run, "same.txt", "(A;;0x1200a9;;;WD)", "(A;;0x1200a9;;;WD)"));
            XDocument doc = run.Save();

            XElement permissions = doc.Root.Element("Permissions");
            XElement oldFile = permissions.Element("Old").Descendants("PermissionObjectFile").Single();
            XElement newFile = permissions.Element("New").Descendants("PermissionObjectFile").Single();
            // Path keeps the event's filename in the driver's form, as DiffFileRun.Win builds it.
            Assert.Equal(DiffFileRun.Win(run.File("f.txt")), (string)oldFile.Element("Path"));
            Assert.Equal("File", (string)oldFile.Element("Type"));
            Assert.Equal(0x1200a9, (int)oldFile.Descendants("Rights").Single());
            Assert.Equal(0x1f01ff, (int)newFile.Descendants("Rights").Single());
            // WD in the SDDL is the Everyone SID, S-1-1-0.
            Assert.Equal("S-1-1-0", (string)newFile.Descendants("Sid").Single());
        }

        /// <summary>
        /// Records as the driver sends them; the stand-in names "/" \Device\HarddiskVolume1.
        /// </summary>
        [Fact]
        public void ADriverRecordIsMappedToTheDriveOfItsOwnVolume()
        {
            // UpdateDevices has to run first so that the parser knows which NT device belongs to
            // which drive.
            FilesystemMonitoring.FilesystemEvent.UpdateDevices();
            Assert.Equal(@"/\tmp\x.txt", FromRecord(@"\Device\HarddiskVolume1\tmp\x.txt").filename);
            // HarddiskVolume10 must not match HarddiskVolume1 as a prefix; an unknown volume makes
            // GetFromData return false, which gives null here.
            Assert.Null(FromRecord(@"\Device\HarddiskVolume10\x.txt"));
        }

        static FilesystemMonitoring.FilesystemEvent FromRecord(string fileName)
        {
            byte[] name = System.Text.Encoding.Unicode.GetBytes(fileName);
            // The record is a 64-byte header followed by the UTF-16 name. Only the record length
            // at offset 0 and the name length at offset 8 are set, and the other header bytes stay
            // zero.
            byte[] record = new byte[64 + name.Length];
            BitConverter.GetBytes((uint)record.Length).CopyTo(record, 0);     // length
            BitConverter.GetBytes((uint)name.Length).CopyTo(record, 8);       // fileNameLength
            name.CopyTo(record, 64);
            // The record is copied to unmanaged memory because GetFromData reads it through an
            // IntPtr starting at offset 0.
            IntPtr buffer = Marshal.AllocHGlobal(record.Length);
            try
            {
                Marshal.Copy(record, 0, buffer, record.Length);
                var ev = new FilesystemMonitoring.FilesystemEvent();
                uint offset = 0;
                return ev.GetFromData(buffer, ref offset) ? ev : null;
            }
            finally
            {
                // The memory is freed in finally, so it is released even when GetFromData throws.
                Marshal.FreeHGlobal(buffer);
            }
        }

        static FilesystemMonitoring.FilesystemEvent SecuritySet(DiffFileRun run, string relative, string oldDacl, string newDacl)
        {
            return new FilesystemMonitoring.FilesystemEvent
            {
                type = EventType.SECURITYSET,
                filename = DiffFileRun.Win(run.File(relative)),
                OldSecurity = Security(oldDacl),
                NewSecurity = Security(newDacl),
            };
        }

        static FileSecurity Security(string dacl)
        {
            // The owner is Administrators (BA) and the group is Local System (SY); D: takes the
            // one-ACE DACL passed by the test.
            var descriptor = new RawSecurityDescriptor("O:BAG:SYD:" + dacl);
            // Going through the binary form puts the SDDL into a FileSecurity without touching any
            // file.
            byte[] binary = new byte[descriptor.BinaryLength];
            descriptor.GetBinaryForm(binary, 0);
            var security = new FileSecurity();
            security.SetSecurityDescriptorBinaryForm(binary);
            return security;
        }
    }
}

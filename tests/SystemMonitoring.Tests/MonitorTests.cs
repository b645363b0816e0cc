/*
 * Drives the monitors end to end on a watched folder tree and checks what they report. Each test
 * gets the Watched, Excluded and Output folders prepared again by the constructor, and the watch
 * list is set through MSIGFSM_WATCH before the test body runs. The first test starts the shared
 * SystemMonitor and makes a fixed set of file, folder and permission changes. It then stops the
 * monitor into a difference file and reads that XML back. The second runs FilesystemMonitor alone
 * and reads its line-per-event log, and the third removes a driver file so Start fails, then
 * checks through the service manager that no driver service is left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using SystemMonitoring.Debug;
using SystemMonitoring.Utils;
using SystemMonitoring.Utils.Native;
using Xunit;

namespace SystemMonitoring.Tests
{
    /// <summary>
    /// The monitors run as the program runs them, on the Windows host stand-in (stubs/winhost):
    /// its file system driver watches the folders named in MSIGFSM_WATCH.
    /// </summary>
    public class MonitorTests
    {
        const string Watched = DiffFileRun.Root + "/monitor";
        /// <summary>
        /// All three folders sit under DiffFileRun.Root; Excluded is given to the driver as well
        /// (see the constructor), so the first test checks that its changes are left out of the
        /// diff.
        /// </summary>
        const string Excluded = DiffFileRun.Root + "/excluded";
        const string Output = DiffFileRun.Root + "/monitor_out";

        /// <summary>
        /// Binds the C library's chmod so permission bits can be set on the host's file system; the
        /// first test uses it to produce a permission change.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        static extern int chmod(string path, uint mode);

        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with its folders
        /// prepared again and the watch variable set again; the variable joins both folders with a
        /// colon.
        /// </summary>
        public MonitorTests()
        {
            DiffFileRun.Fresh(Watched);
            DiffFileRun.Fresh(Excluded);
            DiffFileRun.Fresh(Output);
            Environment.SetEnvironmentVariable("MSIGFSM_WATCH", Watched + ":" + Excluded);
        }

        /// <summary>
        /// Returns the full path under Watched; when content is given the file is also written, and
        /// when it is null nothing is touched, so the same call names existing files or the targets
        /// of moves.
        /// </summary>
        static string InWatched(string relative, string content = null)
        {
            string path = Path.Combine(Watched, relative);
            if (content != null)
                File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void TheDifferenceFileListsTheChangesMadeWhileMonitoring()
        {
            // These four files exist before Start, so they are the pre-existing side of the diff:
            // existing.txt later grows from 3 bytes to 7, and todelete.txt is expected to be
            // listed with its 4 bytes once deleted.
            InWatched("existing.txt", "123");
            InWatched("todelete.txt", "4444");
            InWatched("torename.txt", "55555");
            string permissions = InWatched("permissions.txt", "6");
            // Mode 644 gives owner read-write and group and others read; setting it before
            // monitoring makes the change to 600 yield the Old and New permission sets compared
            // below.
            chmod(permissions, Convert.ToUInt32("644", 8));
            string diffFile = Path.Combine(Output, "diff.xml");
            var errorSenders = new List<object>();
            // Senders are added under a lock because the handler may be raised from the monitors'
            // own threads; the list is read only after the monitor has stopped.
            SystemMonitor.ErrorEventHandler onError = (sender, ex) => { lock (errorSenders) errorSenders.Add(sender); };

            SystemMonitor.Instance.ErrorEvent += onError;
            SystemMonitor.Instance.Start();
            try
            {
                InWatched("new.txt", "new");
                File.AppendAllText(InWatched("existing.txt"), "4567");
                File.Move(InWatched("torename.txt"), InWatched("renamed.txt"));
                File.Delete(InWatched("todelete.txt"));
                chmod(permissions, Convert.ToUInt32("600", 8));
                Directory.CreateDirectory(InWatched("folder/sub"));
                InWatched("folder/a.txt", "a");
                InWatched("folder/sub/b.txt", "bb");
                // The folder is filled and then moved, so only folder2 is expected, as a New
                // directory holding a.txt (1 byte) and b.txt (2 bytes) from its subfolder.
                Directory.Move(InWatched("folder"), InWatched("folder2"));
                // A change in the excluded folder, expected to be absent from the difference file.
                File.WriteAllText(Path.Combine(Excluded, "x.txt"), "x");
                // An ini file written under the temp folder's msigfsm_ini_files; after Stop a copy
                // is expected in txt_files beside the difference file.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "msigfsm_ini_files", "setup.ini"), "[setup]");
            }
            finally
            {
                // Stop runs even when a change throws, so the shared Instance is left stopped; the
                // handler is removed afterwards so later tests on the same Instance do not add to
                // this list.
                SystemMonitor.Instance.Stop(diffFile);
                SystemMonitor.Instance.ErrorEvent -= onError;
            }
            XDocument doc = XDocument.Load(diffFile);

            Assert.Equal("New", (string)DiffFileRun.Find(doc, "TFile", "new.txt").Element("State"));
            XElement existing = DiffFileRun.Find(doc, "TFile", "existing.txt");
            Assert.Equal("Existing", (string)existing.Element("State"));
            Assert.Equal(7, (long)existing.Element("Size"));
            // A rename is expected as the old name Deleted and the new name New, not as one
            // changed entry.
            Assert.Equal("Deleted", (string)DiffFileRun.Find(doc, "TFile", "torename.txt").Element("State"));
            Assert.Equal("New", (string)DiffFileRun.Find(doc, "TFile", "renamed.txt").Element("State"));
            XElement deleted = DiffFileRun.Find(doc, "TFile", "todelete.txt");
            Assert.Equal("Deleted", (string)deleted.Element("State"));
            Assert.Equal(4, (long)deleted.Element("Size"));
            XElement folder2 = DiffFileRun.Find(doc, "TDirectory", "folder2");
            Assert.Equal("New", (string)folder2.Element("State"));
            // The Name:Size pairs are sorted, so the check does not depend on the order in which
            // the entries are written.
            Assert.Equal(new[] { "a.txt:1", "b.txt:2" },
                folder2.Descendants("TFile").Select(f => (string)f.Element("Name") + ":" + (string)f.Element("Size")).OrderBy(n => n));
            Assert.Null(DiffFileRun.Find(doc, "TFile", "x.txt"));

            // Owner rw-, then rw-; group and Everyone r--, then nothing.
            XElement changed = doc.Root.Element("Permissions").Element("Old").Descendants("PermissionObjectFile").Single();
            Assert.Equal(DiffFileRun.Win(permissions), (string)changed.Element("Path"));
            Assert.Equal(3, changed.Descendants("PermissionRule").Count());
            Assert.Single(doc.Root.Element("Permissions").Element("New").Descendants("PermissionRule"));

            Assert.True(File.Exists(Path.Combine(Output, "txt_files", "setup.ini")));
            // Under Mono the registry driver's thread stops at once; the file system one goes on.
            Assert.All(errorSenders, sender => Assert.IsType<RegistryMonitoring.Registry>(sender));
        }

        [Fact]
        public void TheDebugMonitorWritesOneLinePerEvent()
        {
            // made.txt is only named here, so its creation happens while monitoring; removed.txt
            // holds 4 bytes before Start.
            string made = InWatched("made.txt");
            string removed = InWatched("removed.txt", "1234");
            string rawFile = Path.Combine(Output, "raw.txt");

            FilesystemMonitor.Instance.Start();
            File.WriteAllText(made, "abc");
            File.Delete(removed);
            FilesystemMonitor.Instance.Stop(rawFile);

            string[] lines = File.ReadAllLines(rawFile);
            // One line each for the creation, the write and the deletion; the last two are checked
            // only up to their sizes, so the OldSize and ModifyDate values are not pinned.
            Assert.Equal(3, lines.Length);
            Assert.Equal("CREATED FileName: " + DiffFileRun.Win(made), lines[0]);
            Assert.StartsWith("WRITTEN FileName: " + DiffFileRun.Win(made) + " Size=3 OldSize=", lines[1]);
            Assert.StartsWith("DELETED FileName: " + DiffFileRun.Win(removed) + " Size=4 ModifyDate=", lines[2]);
        }

        /// <summary>
        /// The file system driver is already running when the registry one fails: it is undone.
        /// </summary>
        [Fact]
        public void AMissingDriverFileFailsStartAndLeavesNothingInstalled()
        {
            string driverFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools", "SystemMonitoringUtility", "x64", "msigrsm.sys");
            // Moving msigrsm.sys aside makes Start fail; the finally block puts it back so later
            // tests can start the monitor.
            File.Move(driverFile, driverFile + ".away");
            try
            {
                Assert.Throws<SystemMonitoringException>(() => SystemMonitor.Instance.Start());
            }
            finally
            {
                File.Move(driverFile + ".away", driverFile);
            }

            // Both service names are looked up after the failed Start; null for each means neither
            // driver is left installed.
            using (var scm = new ServiceManager(null, null, SC_MANAGER_ACCESS.SC_MANAGER_ALL_ACCESS))
            {
                Assert.Null(Service.OpenServiceIfExist(scm, "msigfsm", SERVICE_ACCESS.SERVICE_ALL_ACCESS));
                Assert.Null(Service.OpenServiceIfExist(scm, "msigrsm", SERVICE_ACCESS.SERVICE_ALL_ACCESS));
            }
        }
    }
}

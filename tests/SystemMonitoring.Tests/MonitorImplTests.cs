using System;
using System.Threading;
using System.Xml.Linq;
using SystemMonitoring.Utils;
using Xunit;
using EventType = SystemMonitoring.FilesystemMonitoring.FilesystemEvent.EventType;

namespace SystemMonitoring.Tests
{
    /// <summary>
    /// SystemMonitorImpl and the queue under the settings of SystemMonitoring.config beside the
    /// test assembly.
    /// </summary>
    public class MonitorImplTests
    {
        [Fact]
        public void SettingsAreReadFromTheConfigFileBesideTheProgram()
        {
            Assert.Equal(Configuration.MonitoringStartedTwice.Restart, Configuration.OnMonitoringStartedTwice);
            Assert.True(Configuration.RaiseErrorOnAddEventFail);
            // "1" is not a boolean: the default stays.
            Assert.False(Configuration.RaiseErrorOnGetFileSizeFail);
            Assert.Equal("ini;cfg", Configuration.IniFilesExts);
            // Above int.MaxValue: back to 64 KB.
            Assert.Equal(64u * 1024, Configuration.MaxIniFileSize);
            Assert.True(Configuration.IsFilesystemExcluded(@"/\tmp\SystemMonitoring.Tests\Excluded\a.txt"));
            Assert.False(Configuration.IsFilesystemExcluded(@"C:\disabled\a.txt"));
            Assert.True(Configuration.IsRegistryExcluded(@"HKEY_LOCAL_MACHINE\Software\excluded\Key"));
        }

        /// <summary>
        /// Restart (the setting here) stops without saving and starts a new difference file.
        /// </summary>
        [Fact]
        public void StartingTwiceRestartsWithAnEmptyDifferenceFile()
        {
            var run = new DiffFileRun("restart");
            run.Add(EventType.DELETED, "before.txt", size: 1);
            run.Impl.Start();
            run.Add(EventType.DELETED, "after.txt", size: 1);
            XDocument doc = run.Save();

            Assert.Null(DiffFileRun.Find(doc, "TFile", "before.txt"));
            Assert.NotNull(DiffFileRun.Find(doc, "TFile", "after.txt"));
        }

        /// <summary>
        /// ThrowException is the setting here.
        /// </summary>
        [Fact]
        public void StoppingTwiceThrows()
        {
            var run = new DiffFileRun("stop_twice");
            run.Save();

            Assert.Throws<SystemMonitoringException>(() => run.Impl.Stop(run.DiffFileName));
        }

        /// <summary>
        /// With RaiseErrorOnAddEventFail set, an event the difference file cannot take ends the
        /// queue's thread and reaches the monitor's ErrorEvent.
        /// </summary>
        [Fact]
        public void AFailingEventIsReportedThroughErrorEvent()
        {
            var run = new DiffFileRun("failing_event");
            Exception reported = null;
            var done = new ManualResetEvent(false);
            run.Impl.ErrorEvent += (sender, ex) => { reported = ex; done.Set(); };

            run.Queue.AddEvent(new RegistryMonitoring.RegistryEvent { type = RegistryMonitoring.RegistryEvent.EventType.VALUE_CREATED });

            Assert.True(done.WaitOne(10000));
            Assert.IsType<SystemMonitoringException>(reported);
            run.Save();
        }
    }
}

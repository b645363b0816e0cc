/*
 * Checks how registry events become entries of a difference file, and how one raw driver record is
 * parsed. The first two tests build RegistryEvent values by hand, add them in order to the queue
 * of a DiffFileRun and call Save, then look up TRegKey and TRegValue elements in the returned XML.
 * Event order matters: a value made and then deleted within Temp is expected to leave no Temp key.
 * The rename test first writes real keys under the current user, because the new key's values are
 * read from the registry rather than from the events. The last test lays one driver record into
 * unmanaged memory and reads it back with GetFromData.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;
using SystemMonitoring.RegistryMonitoring;
using Xunit;
using EventType = SystemMonitoring.RegistryMonitoring.RegistryEvent.EventType;

namespace SystemMonitoring.Tests
{
    /// <summary>
    /// Registry events, as the driver's parser makes them, turned into a difference file.
    /// </summary>
    public class RegistryDiffTests
    {
        /// <summary>
        /// Parent of most keys in the first test; it only receives value events, so it is expected
        /// as Existing with the changes beneath it.
        /// </summary>
        const string App = @"HKEY_LOCAL_MACHINE\SOFTWARE\App";

        [Fact]
        public void ValueChangesAreSavedWithTheirStatesAndData()
        {
            var run = new DiffFileRun("registry_values");
            // VALUE_CREATED carries only new data, VALUE_MODIFIED the new data plus the old as
            // origin, and VALUE_DELETED an empty new value plus the last data as origin; Removed's
            // XmlValue is expected from that origin.
            run.Queue.AddEvent(Value(EventType.VALUE_CREATED, App, "Made", Text("new")));
            run.Queue.AddEvent(Value(EventType.VALUE_MODIFIED, App, "Changed", Text("after"), Text("before")));
            run.Queue.AddEvent(Value(EventType.VALUE_DELETED, App, "Removed", default(RegistryEvent.ValueData), Text("last")));
            // A value given as a checksum instead of data; 0x1F is expected back as the text 1F in
            // the Checksum element.
            run.Queue.AddEvent(Value(EventType.VALUE_CREATED, App, "Big", new RegistryEvent.ValueData { type = 3, isChecksum = true, checksum = 0x1F }));
            // Short is created and deleted under Temp, which no event creates, so nothing of Temp
            // is expected in the diff.
            run.Queue.AddEvent(Value(EventType.VALUE_CREATED, App + @"\Temp", "Short", Text("x")));
            run.Queue.AddEvent(Value(EventType.VALUE_DELETED, App + @"\Temp", "Short", default(RegistryEvent.ValueData), Text("x")));
            // Events under the Excluded key are expected to be dropped, so no Excluded key appears
            // in the diff.
            run.Queue.AddEvent(Value(EventType.VALUE_CREATED, @"HKEY_LOCAL_MACHINE\SOFTWARE\Excluded\Sub", "Skipped", Text("x")));
            run.Queue.AddEvent(new RegistryEvent { type = EventType.KEY_CREATED, keyName = App + @"\NewKey" });
            // A key made while monitoring stays when what was made in it is removed.
            run.Queue.AddEvent(new RegistryEvent { type = EventType.KEY_CREATED, keyName = App + @"\NewKey\Sub" });
            run.Queue.AddEvent(new RegistryEvent { type = EventType.KEY_DELETED, keyName = App + @"\NewKey\Sub" });
            // Tmp too is created and removed inside NewKey, and NewKey is still expected as New.
            run.Queue.AddEvent(Value(EventType.VALUE_CREATED, App + @"\NewKey", "Tmp", Text("x")));
            run.Queue.AddEvent(Value(EventType.VALUE_DELETED, App + @"\NewKey", "Tmp", default(RegistryEvent.ValueData), Text("x")));
            XDocument doc = run.Save();

            XElement made = DiffFileRun.Find(doc, "TRegValue", "Made");
            Assert.Equal("New", (string)made.Element("State"));
            // Type 1, as set by Text, is expected to be written as REG_SZ.
            Assert.Equal("REG_SZ", (string)made.Element("RegType"));
            Assert.Equal("new", (string)made.Element("XmlValue"));
            XElement changed = DiffFileRun.Find(doc, "TRegValue", "Changed");
            Assert.Equal("Existing", (string)changed.Element("State"));
            // A modified value keeps State Existing and carries its previous data as OldXmlValue.
            Assert.Equal("before", (string)changed.Element("OldXmlValue"));
            XElement removed = DiffFileRun.Find(doc, "TRegValue", "Removed");
            Assert.Equal("Deleted", (string)removed.Element("State"));
            Assert.Equal("last", (string)removed.Element("XmlValue"));
            Assert.Equal("1F", (string)DiffFileRun.Find(doc, "TRegValue", "Big").Element("Checksum"));
            Assert.Null(DiffFileRun.Find(doc, "TRegKey", "Temp"));
            Assert.Null(DiffFileRun.Find(doc, "TRegKey", "Excluded"));
            Assert.Equal("New", (string)DiffFileRun.Find(doc, "TRegKey", "NewKey").Element("State"));
            Assert.Equal("Existing", (string)DiffFileRun.Find(doc, "TRegKey", "App").Element("State"));
        }

        /// <summary>
        /// The renamed key is filled from the live registry (under Mono, its file-based one).
        /// </summary>
        [Fact]
        public void ARenamedKeyBecomesADeletedOldKeyAndANewKeyWithItsValues()
        {
            const string tests = @"Software\SystemMonitoring.Tests";
            // Removing the tree first (false means a missing tree is not an error) keeps values
            // from earlier runs out of the keys read below.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(tests, false);
            // Original and Staging are never created; the expected values come from the keys under
            // their new names, Renamed and Replaced.
            using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(tests + @"\Renamed"))
            {
                key.SetValue("Kept", "value");
            }
            using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(tests + @"\Replaced"))
            {
                key.SetValue("Brought", "1");
            }

            var run = new DiffFileRun("registry_rename");
            // keyName gives the full old path and newKeyName only the new leaf name within the
            // same parent; Original is expected as Deleted, and both Renamed and its value Kept as
            // New.
            run.Queue.AddEvent(new RegistryEvent
            {
                type = EventType.KEY_RENAMED,
                keyName = @"HKEY_CURRENT_USER\" + tests + @"\Original",
                newKeyName = "Renamed",
            });
            // A key renamed in place of one removed before brings its values as well.
            run.Queue.AddEvent(new RegistryEvent { type = EventType.KEY_DELETED, keyName = @"HKEY_CURRENT_USER\" + tests + @"\Replaced" });
            // Staging is renamed to the just-deleted Replaced, and Brought, read from the live
            // Replaced key, is expected with value 1.
            run.Queue.AddEvent(new RegistryEvent
            {
                type = EventType.KEY_RENAMED,
                keyName = @"HKEY_CURRENT_USER\" + tests + @"\Staging",
                newKeyName = "Replaced",
            });
            XDocument doc = run.Save();

            Assert.Equal("Deleted", (string)DiffFileRun.Find(doc, "TRegKey", "Original").Element("State"));
            Assert.Equal("New", (string)DiffFileRun.Find(doc, "TRegKey", "Renamed").Element("State"));
            XElement kept = DiffFileRun.Find(doc, "TRegValue", "Kept");
            Assert.Equal("value", (string)kept.Element("XmlValue"));
            Assert.Equal("New", (string)kept.Element("State"));
            Assert.Equal("1", (string)DiffFileRun.Find(doc, "TRegValue", "Brought").Element("XmlValue"));
        }

        /// <summary>
        /// A key's default REG_MULTI_SZ value read from a driver record: its name empty, its strings
        /// joined by [~], and none skipped after a string that holds brackets.
        /// </summary>
        [Fact]
        public void AMultiStringValueIsReadFromTheDriverRecord()
        {
            // UTF-16 strings a[1], b] and c, each ended by a null, with one more null closing the
            // list; 11 characters give 22 bytes of data.
            byte[] value = Encoding.Unicode.GetBytes("a[1]\0b]\0c\0\0");
            IntPtr buffer = Marshal.AllocHGlobal(128);
            try
            {
                // A 128-byte record whose length field equals the buffer size, so one record fills
                // it; header bytes not set here stay zero, and the data runs from byte 44 to byte
                // 66.
                byte[] record = new byte[128];
                BitConverter.GetBytes(128u).CopyTo(record, 0);                           // length
                BitConverter.GetBytes((int)EventType.VALUE_CREATED).CopyTo(record, 4);  // type
                BitConverter.GetBytes((uint)value.Length).CopyTo(record, 20);            // valueDataLength
                BitConverter.GetBytes(7u).CopyTo(record, 24);                            // REG_MULTI_SZ
                value.CopyTo(record, 44);
                Marshal.Copy(record, 0, buffer, record.Length);

                var ev = new RegistryEvent();
                uint offset = 0;
                // GetFromData reads the record at offset and moves offset past it, so 128
                // afterwards means it advanced by the record's length.
                Assert.True(ev.GetFromData(buffer, ref offset));
                Assert.Equal(128u, offset);
                // The name is expected empty, as for a key's default value.
                Assert.Equal("", ev.valueName);
                // Only the ends are pinned: the text opens with a[, a closing bracket is expected
                // as [\]], and [~] sits between strings with none after c.
                Assert.StartsWith("a[", ev.valueData.data);
                Assert.EndsWith("1[\\]][~]b[\\]][~]c", ev.valueData.data);
            }
            finally
            {
                // Freed in finally, so the unmanaged buffer is released even when an assertion
                // fails.
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Type 1 is the registry's string type, which the diff writes as REG_SZ.
        /// </summary>
        static RegistryEvent.ValueData Text(string text)
        {
            return new RegistryEvent.ValueData { type = 1, data = text };
        }

        /// <summary>
        /// origin defaults to an empty ValueData, so created values need only their new data.
        /// </summary>
        static RegistryEvent Value(EventType type, string key, string name, RegistryEvent.ValueData data,
            RegistryEvent.ValueData origin = default(RegistryEvent.ValueData))
        {
            return new RegistryEvent { type = type, keyName = key, valueName = name, valueData = data, originData = origin };
        }
    }
}

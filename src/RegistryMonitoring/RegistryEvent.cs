/*
 * Holds one registry event parsed from a driver record. GetFromData walks the record in this
 * order: header lengths, key name, value name, new key name, new value data, old value data, then
 * two security descriptors. ConvertValueData turns each value into text, base64 text, or a
 * checksum, depending on its type and size. FixKeyName rewrites kernel paths such as
 * \REGISTRY\MACHINE\... into hive names, using the static table built by PrepareFixKeyName. That
 * table must be built before any event with a non-empty key is parsed.
 */
extern alias ZetaLongPaths;
using System;
using System.Linq;
using System.Text;
using SystemMonitoring.Common;
using SystemMonitoring.Utils;
using PACE.Common.RegistryFileParser.Abstraction;
using BusinessLayer.Common.Configurations;
using PACE.Common.Logging;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Principal;
using System.Security.AccessControl;

namespace SystemMonitoring.RegistryMonitoring
{
    class RegistryEvent : MonitoringEvent
    {
        public EventType type;
        public string keyName;
        public string valueName;
        public string newKeyName;
        public ValueData valueData;
        public ValueData originData;

        public RegistrySecurity NewSecurity;
        public RegistrySecurity OldSecurity;

        #region private static types & members

        /// <summary>
        /// The numeric values must match the type codes the driver writes.
        /// </summary>
        public enum EventType
        {
            KEY_CREATED = 0,
            VALUE_MODIFIED = 1,
            KEY_DELETED,
            VALUE_DELETED,
            KEY_SECURITYSET,
            KEY_RENAMED,
            VALUE_CREATED,
        }

        /// <summary>
        /// Mirrors the driver's record header; the data field is where the variable data begins.
        /// </summary>
        unsafe struct RawEvent
        {
            public uint length;
            public EventType type;
            public uint keyNameLength;
            public uint valueNameLength;
            public uint newKeyNameLength;
            public uint valueDataLength;
            public uint valueDataType;							
            public uint originDataLength;	// old data
            public uint originDataType;		// old type
            public uint newSecDescrLength;
            public uint oldSecDescrLength;
            public byte data;
        };

        /// <summary>
        /// Every entry built in PrepareFixKeyName uses ADD_NOTHING, and FixKeyName does not read
        /// this field.
        /// </summary>
        enum FromType
        {
            ADD_NOTHING,
            ADD_SID,
            ADD_SID_CLASSES,
        }

        struct RegPathMapping
        {
            public string from;
            public string to;
            public FromType fromType;
        };

        /// <summary>
        /// When isChecksum is set, data stays null and checksum holds the hash of the raw bytes.
        /// When encoded is set, data is base64 of the UTF-8 text.
        /// </summary>
        public struct ValueData
        {
            public uint type;
            public uint checksum;
            public bool isChecksum;
            public bool encoded;
            public string data;
        }

        /// <summary>
        /// Searched in order and the first prefix match wins, so more specific prefixes must come
        /// before broader ones.
        /// </summary>
        static RegPathMapping[] _mapping;

        #endregion

        #region public methods

        public override string ToString()
        {
            // The value name is always appended after a backslash; for a key's default value that
            // leaves a trailing backslash.
            string strEvent = type.ToString() + " Key: " + keyName + "\\" + valueName;
            if (type == EventType.KEY_RENAMED)
            {
                strEvent += " NewKey: " + newKeyName;
            }
            return strEvent;
        }

        public static void PrepareFixKeyName()
        {
            // Select\Current = 1 gives ControlSet001, and CurrentConfig = 1 gives the profile
            // folder 0001.
            int currentControlSet = (int)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\Select\\", "Current", 0);
            int currentConfig = (int)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\IDConfigDB", "CurrentConfig", 0);

            // The SID of the user running this process, so only that user's hive maps to
            // HKEY_CURRENT_USER.
            string sid = WindowsIdentity.GetCurrent().User.ToString();

            _mapping = new RegPathMapping[9];
            // The hardware-profile prefix comes before the plain ControlSet prefix, which comes
            // before \REGISTRY\MACHINE\. If the order were reversed, the broader prefix would
            // match first.
            _mapping[0].from = string.Format("\\REGISTRY\\MACHINE\\System\\ControlSet{0:000}\\Hardware Profiles\\{1:0000}\\", currentControlSet, currentConfig);
            _mapping[0].to = @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Hardware Profiles\Current\";
            _mapping[0].fromType = FromType.ADD_NOTHING;
            _mapping[1].from = string.Format("\\REGISTRY\\MACHINE\\System\\ControlSet{0:000}\\", currentControlSet);
            _mapping[1].to = @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\";
            _mapping[1].fromType = FromType.ADD_NOTHING;
            _mapping[2].from = @"\REGISTRY\MACHINE\";
            _mapping[2].to = @"HKEY_LOCAL_MACHINE\";
            _mapping[2].fromType = FromType.ADD_NOTHING;
            _mapping[3].from = string.Format("\\REGISTRY\\USER\\{0}_Classes\\", sid);
            _mapping[3].to = @"HKEY_CURRENT_USER\Software\Classes\";
            _mapping[3].fromType = FromType.ADD_NOTHING;
            _mapping[4].from = string.Format("\\REGISTRY\\USER\\{0}\\", sid);
            _mapping[4].to = @"HKEY_CURRENT_USER\";
            _mapping[4].fromType = FromType.ADD_NOTHING;
            _mapping[5].from = @"\REGISTRY\USER\.DEFAULT\";
            _mapping[5].to = @"HKEY_USERS\.DEFAULT\";
            _mapping[5].fromType = FromType.ADD_NOTHING;
            _mapping[6].from = @"\REGISTRY\USER\S-1-5-18\";
            _mapping[6].to = @"HKEY_USERS\S-1-5-18\";
            _mapping[6].fromType = FromType.ADD_NOTHING;
            _mapping[7].from = @"\REGISTRY\USER\S-1-5-19\";
            _mapping[7].to = @"HKEY_USERS\S-1-5-19\";
            _mapping[7].fromType = FromType.ADD_NOTHING;
            _mapping[8].from = @"\REGISTRY\USER\S-1-5-20\";
            _mapping[8].to = @"HKEY_USERS\S-1-5-20\";
            _mapping[8].fromType = FromType.ADD_NOTHING;
        }

        /// <summary>
        /// Reads the record at offset (see RawEvent) and moves offset on by its length. Returns
        /// false, so the event is skipped, when the key name matches no known prefix.
        /// </summary>
        public override unsafe bool GetFromData(IntPtr buffer, ref uint offset)
        {
            // offset is moved before any field is read, so a record that is skipped is still
            // consumed. For example, offset 0 with length 120 becomes 120.
            RawEvent* raw = (RawEvent*)((byte*)buffer + offset);
            offset += raw->length;

            type = raw->type;

            byte* data = &raw->data;
            // data is passed by ref, so each field is read where the one before it ended.
            keyName = ReadString(ref data, raw->keyNameLength);
            // A key's default value has the empty name.
            valueName = ReadString(ref data, raw->valueNameLength) ?? "";
            newKeyName = ReadString(ref data, raw->newKeyNameLength);
            // A zero length leaves the field at its default ValueData.
            if (raw->valueDataLength != 0)
            {
                valueData = ConvertValueData(raw->valueDataType, data, raw->valueDataLength);
                data += raw->valueDataLength;
            }
            if (raw->originDataLength != 0)
            {
                originData = ConvertValueData(raw->originDataType, data, raw->originDataLength);
                data += raw->originDataLength;
            }
            NewSecurity = ReadSecurity(ref data, raw->newSecDescrLength, new RegistrySecurity());
            OldSecurity = ReadSecurity(ref data, raw->oldSecDescrLength, new RegistrySecurity());

            // Only keyName is translated; newKeyName stays in its kernel form.
            return FixKeyName(ref keyName);
        }

        #endregion

        #region private methods

        /// <summary>
        /// Null or empty names are accepted unchanged. \REGISTRY\MACHINE\Software\X becomes
        /// HKEY_LOCAL_MACHINE\Software\X.
        /// </summary>
        bool FixKeyName(ref string keyName)
        {
            if ((keyName == null) || (keyName == ""))
            {
                return true;
            }
            foreach (RegPathMapping mapping in _mapping)
            {
                if (keyName.StartsWith(mapping.from, StringComparison.OrdinalIgnoreCase))
                {
                    keyName = mapping.to + keyName.Substring(mapping.from.Length);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A polynomial hash over the bytes that starts at 1 and wraps modulo 2^32. For bytes {1,
        /// 2}: 31*1+1 = 32, then 31*32+2 = 994.
        /// </summary>
        unsafe uint CheckSumm(byte* data, uint size)
        {
            uint res = 1;
            for (uint i = 0; i < size; i++)
                res = 31 * res + data[i];
            return res;
        }

        /// <summary>
        /// Tab is allowed. Any other control character below 32, or any character at 0xD800 or
        /// above, forces base64. "a\tb" stays as text; "a\nb" is encoded.
        /// </summary>
        bool NeedEncoding(string str)
        {
            foreach (char ch in str)
            {
                if ((ch != 9) && ((ch < 32) || (ch >= 0xD800)))
                {
                    return true;
                }
            }
            return false;
        }

        string ReplAmpNR(string str)
        {
            // & is replaced first, so the ampersands in the entities added next are not escaped
            // again. "a&\n" becomes "a&amp;&#xA;".
            string res = str.Replace("&", "&amp;");
            res = res.Replace("\n", "&#xA;");
            res = res.Replace("\r", "&#xD;");
            return res;
        }

        string ReplBrackets(string str)
        {
            string res = str.Replace("[", "[\\[]");
            // "a]" becomes "a[\]]".
            res = res.Replace("]", "[\\]]");
            return res;
        }

        unsafe ValueData ConvertValueData(uint Type, byte* Val, uint ValSize)
        {
            ValueData vdata = new ValueData();
            vdata.type = Type;
            // Only the low byte of the type chooses the case, while vdata.type keeps the full
            // value.
            switch ((EnumDataType.RegistryDataType)(byte)Type)
            {
                case EnumDataType.RegistryDataType.REG_DWORD:
                case EnumDataType.RegistryDataType.REG_DWORD_BIG_ENDIAN:
                    // A DWORD is decoded only when it is exactly 4 bytes; any other size falls
                    // back to a checksum.
                    if (ValSize == 4)
                    {
                        // Read in native little-endian order. For the big-endian type, bytes 00 00
                        // 01 02 give 258.
                        uint tval = *((uint*)Val);
                        // REG_DWORD_BIG_ENDIAN holds its most significant byte first.
                        if ((byte)Type == (byte)EnumDataType.RegistryDataType.REG_DWORD_BIG_ENDIAN)
                            tval = ((uint)Val[0] << 24) | ((uint)Val[1] << 16) | ((uint)Val[2] << 8) | Val[3];
                        vdata.data = tval.ToString();
                    }
                    else
                    {
                        vdata.isChecksum = true;
                    }
                    break;
                case EnumDataType.RegistryDataType.REG_QWORD:
                    if (ValSize == 8)
                    {
                        // The bits are read as unsigned, so an all-ones value prints as
                        // 18446744073709551615.
                        ulong tval = (ulong)(*((Int64*)Val));
                        vdata.data = tval.ToString();
                    }
                    else
                    {
                        vdata.isChecksum = true;
                    }
                    break;
                case EnumDataType.RegistryDataType.REG_LINK:
                case EnumDataType.RegistryDataType.REG_EXPAND_SZ:
                case EnumDataType.RegistryDataType.REG_SZ:
                    // ValSize is in bytes; longer strings keep only a checksum.
                    if (ValSize <= SnapshotConfiguration.MaxRegStringVal)
                    {
                        // Reads up to the first null character.
                        string s = Marshal.PtrToStringUni((IntPtr)Val);
                        if (NeedEncoding(s))
                        {
                            vdata.data = Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
                            vdata.encoded = true;
                        }
                        else
                        {
                            vdata.data = s;
                        }
                    }
                    else
                    {
                        vdata.isChecksum = true;
                    }
                    break;
                case EnumDataType.RegistryDataType.REG_MULTI_SZ:
                    if (ValSize <= SnapshotConfiguration.MaxRegStringVal)
                    {
                        // wLen counts UTF-16 units. After the first string, i1 points at its
                        // terminating null.
                        int wLen = (int)(ValSize / 2);
                        string raw1 = Marshal.PtrToStringUni((IntPtr)Val);
                        string s1 = ReplBrackets(raw1);
                        int i1 = raw1.Length;
  
                        while (i1 < wLen)
                        {
                            if (((short*)Val)[i1] == 0)
                            {
                                // A null is the end when it is the last unit, or the
                                // second-to-last one followed by another null. Any other null adds
                                // the separator "[~]". Example: "ab\0cd\0\0" is 14 bytes, so wLen
                                // = 7. At i1 = 2 a "[~]" is added; "cd" moves i1 to 5; unit 6 is
                                // null, so the loop stops with "ab[~]cd".
                                if (((i1 == wLen - 2) && (((short*)Val)[i1 + 1] == 0)) || (i1 == wLen - 1))
                                {
                                    break;
                                }
                                else
                                {
                                    s1 += "[~]"; ++i1;
                                }
                            }
                            else
                            {
                                IntPtr p = new IntPtr(Val + i1 * 2);
                                string raw2 = Marshal.PtrToStringUni(p);
                                s1 += ReplBrackets(raw2);
                                // The index moves by the raw length of the string, not by its
                                // escaped length.
                                i1 += raw2.Length;
                            }
                        }

                        // The whole joined string is encoded as a single unit.
                        if (NeedEncoding(s1))
                        {
                            vdata.data = Convert.ToBase64String(Encoding.UTF8.GetBytes(s1));
                            vdata.encoded = true;
                        }
                        else
                        {
                            vdata.data = s1;
                        }
                    }
                    else
                    {
                        vdata.isChecksum = true;
                    }
                    break;
                case EnumDataType.RegistryDataType.REG_NONE:
                case EnumDataType.RegistryDataType.REG_RESOURCE_LIST:
                case EnumDataType.RegistryDataType.REG_RESOURCE_REQUIREMENTS_LIST:
                case EnumDataType.RegistryDataType.REG_BINARY:
                case EnumDataType.RegistryDataType.REG_RESOURCE_REQUIREMENTS_LIST_NT4:
                // Binary, resource and unknown types are never decoded; only their checksum is
                // kept.
                default:
                    vdata.isChecksum = true;
                    break;
            }

            if (vdata.isChecksum)
            {
                // The hash covers all ValSize raw bytes, including a DWORD or QWORD of the wrong
                // size.
                vdata.checksum = CheckSumm(Val, ValSize);
            }

            return vdata;
        }

        #endregion
    }
}

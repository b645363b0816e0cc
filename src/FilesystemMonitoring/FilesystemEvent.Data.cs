using System;
using System.Security.AccessControl;

namespace SystemMonitoring.FilesystemMonitoring
{
    partial class FilesystemEvent
    {
        #region public methods

        /// <summary>
        /// Reads the record at offset (see RawEvent) and moves offset on by its length. Returns
        /// false, so the event is skipped, when a path names no known device.
        /// </summary>
        public override unsafe bool GetFromData(IntPtr buffer, ref uint offset)
        {
            RawEvent* raw = (RawEvent*)((byte*)buffer + offset);
            offset += raw->length;

            type = raw->type;
            isDirectory = raw->isDirectory;
            Size = raw->size0;
            OldSize = raw->size1;
            ModifyDate = FormatTime(raw->time0);
            OldModifyDate = FormatTime(raw->time1);

            byte* data = &raw->data;
            filename = ReadString(ref data, raw->fileNameLength);
            newfilename = ReadString(ref data, raw->newFileNameLength);
            copyfilename = ReadString(ref data, raw->copyFileNameLength);
            NewSecurity = ReadSecurity(ref data, raw->newSecDescrLength, NewSecurityObject());
            OldSecurity = ReadSecurity(ref data, raw->oldSecDescrLength, NewSecurityObject());

            return FixPath(ref filename) && FixPath(ref newfilename) && FixPath(ref copyfilename);
        }

        #endregion

        #region private methods

        /// <summary>
        /// An empty security object of the object's kind, directory or file.
        /// </summary>
        FileSystemSecurity NewSecurityObject()
        {
            return isDirectory ? (FileSystemSecurity)new DirectorySecurity() : new FileSecurity();
        }

        /// <summary>
        /// A FILETIME as local time in the form FillDirectory writes; null for 0.
        /// </summary>
        static string FormatTime(long fileTime)
        {
            return (fileTime == 0) ? null : DateTime.FromFileTime(fileTime).ToString("ssmmHHddMMyyyy");
        }

        #endregion
    }
}

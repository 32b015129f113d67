/*
 * Decodes the first user volume label of a MOD volume from a byte stream and keeps its fields for
 * callers. Init sets the decoder's stream and reads every field in one fixed sequence, so it has
 * to run before any property, IsValid or ToString gives meaningful values. The directory reference
 * table size and address and the two key descriptors are exposed as properties. The remaining
 * fields appear only in the ToString dump that Init logs when volume info logging is on.
 */
using System.Text;

using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.Access
{
    /// <summary>
    /// First volume label of the MOD volume.
	/// </summary>
    public sealed class UserVolumeLab1 : MODDecoder
    {
        public string LabelId
        {
            get
            {
                return this.labelId;
            }
        }

        public int NoKBDirRefTable
        {
            get
            {
                return this.noKBDirRefTable;
            }
        }

        public int DirRefTableAddr
        {
            get
            {
                return this.dirRefTableAddr;
            }
        }

        // uint[] -> Returned array contains at index 0: tag, and at index 1: length
        public uint[][] PKeyDescr
        {
            get
            {
                return this.pKeyDescr;
            }
        }

        // uint[] -> Returned array contains at index 0: tag, and at index 1: length
        public uint[][] ObjIdDescr
        {
            get
            {
                return this.objIdDescr;
            }
        }

        private string labelId;
        private string labelVersion;
        private int noKBDirRefTable;
        private int dirRefTableAddr;
        private uint[][] pKeyDescr;
        private uint[][] objIdDescr;
        private int beginNonErasedSpace;
        private byte[] reservedBuf;
        private int freeInfoLength;
        private byte[] emptySpace;

        /// <summary>
        /// Each read advances the shared stream, so the order of these calls is the record layout:
        /// moving or dropping one shifts every field after it. The 372 reserved bytes and the 510
        /// trailing bytes are read to step past their part of the label.
        /// </summary>
        public void Init(IByteInputStream inputStream)
        {
            base.ByteStream = inputStream;
            this.labelId = ReadString(4);
            this.labelVersion = ReadString(2);
            this.noKBDirRefTable = ReadShort();
            this.dirRefTableAddr = ReadShort();
            this.pKeyDescr = ReadDescriptor(6);
            this.objIdDescr = ReadDescriptor(15);
            this.beginNonErasedSpace = ReadInt();
            this.reservedBuf = ReadBytes(372);
            this.freeInfoLength = ReadShort();
            this.emptySpace = ReadBytes(510);

            // The dump is built only when the event is on, so the string work is skipped
            // otherwise.
            if (LogEvent.volumeInfo.isOn)
            {
                Log.LogInfo(LogEvent.volumeInfo, ToString());
            }
        }

        public bool IsValid
        {
            get
            {
                // The comparison ignores case and uses the invariant culture, so "vol2" also
                // passes. Before Init, labelId is null, which compares unequal and yields false.
                return string.Compare(this.LabelId, "VOL2", true, System.Globalization.CultureInfo.InvariantCulture) == 0;
            }
        }

        public override string ToString()
        {
            StringBuilder ss = new StringBuilder();
            ss.Append(SystemConstants.eol);
            ss.Append("Volume Label1 ==>");
            ss.Append(SystemConstants.eol);
            ss.Append("    LabelID = ");
            ss.Append(labelId);
            ss.Append(SystemConstants.eol);
            ss.Append("    LabelVersionNo = ");
            ss.Append(labelVersion);
            ss.Append(SystemConstants.eol);
            ss.Append("    NoKBDirRefTable = ");
            ss.Append(noKBDirRefTable);
            ss.Append(SystemConstants.eol);
            ss.Append("    DirRefTableAddr = ");
            ss.Append(dirRefTableAddr);
            ss.Append(SystemConstants.eol);
            ss.Append("    BeginNonErasedSpace = ");
            ss.Append(beginNonErasedSpace);
            ss.Append(SystemConstants.eol);
            ss.Append("    FreeInfoLength = ");
            ss.Append(freeInfoLength);
            ss.Append(SystemConstants.eol);
            ss.Append("    ");
            ss.Append(DescriptorToString("PKey", pKeyDescr));
            ss.Append("    ");
            ss.Append(DescriptorToString("OKey", objIdDescr));
            return ss.ToString();
        }

        /// <summary>
        /// Writes one indented line per descriptor entry, formatting element 0 as a tag and element
        /// 1 as its byte count; for example, an entry whose second element is 8 ends in ": 8
        /// bytes".
        /// </summary>
        private string DescriptorToString(string id, uint[][] descriptor)
        {
            StringBuilder ss = new StringBuilder();
            ss.Append("Descriptor for ");
            ss.Append(id);
            ss.Append(":");
            ss.Append(SystemConstants.eol);

            for (int j = 0; j < descriptor.Length; j++)
            {
                ss.Append("        Tag ");
                ss.Append(Tag.ToString(descriptor[j][0]));
                ss.Append(": ");
                ss.Append(descriptor[j][1]);
                ss.Append(" bytes");
                ss.Append(SystemConstants.eol);
            }
            return ss.ToString();
        }
    }
}

/*
 * Decodes one directory reference table entry from a byte stream: its update date and time, the
 * next free block address, the PKey directory's address and size, and related counters. Init reads
 * the fields in a fixed order through the little-endian MODDecoder primitives and consumes 1024
 * bytes. ToString formats the fields for the volume-info log.
 */
using System.Text;

using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Exceptions;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.Access
{
	/// <summary>
	/// Directory Entry
	/// </summary>
    public class DrtEntry : MODDecoder
    {
        //=============
        // MEMBERS

        // read and interpretted
        private string updateDate;
        private string updateTime;
        private int sizeofDrtPtrLst;

        // Next free Block Address for writing. Block starts with Signal (2 Bytes)
        private int nextFreeBlockAddress;
        private int pKeyDirAddress;
        private int noKBPKeyDir;
        private string omoFlag;
        private int noSKeyDir;

        private byte[] userFreeSpaceBuf; // will read it in initialization and throw it away


        //==============================
        // READ ACCESSORS
        public virtual string UpdateDate
        {
            get { return updateDate; }
        }

        public virtual string UpdateTime
        {
            get { return updateTime; }
        }

        public virtual int SizeofDrtPtrLst
        {
            get { return sizeofDrtPtrLst; }
        }

        public virtual int NextFreeBlockAddress
        {
            get { return nextFreeBlockAddress; }
        }

        public virtual int PKeyDirAddress
        {
            get { return pKeyDirAddress; }
        }

        public virtual int NoKBPKeyDir
        {
            get { return noKBPKeyDir; }
        }

        public virtual string OmoFlag
        {
            get { return omoFlag; }
        }

        public virtual int NoSKeyDir
        {
            get { return noSKeyDir; }
        }

        /// <summary> Depracated: Not used.
        /// </summary>
        /// <returns></returns>
        /// <deprecated>
        /// </deprecated>
        public virtual byte[] UserFreeSpaceBuf
        {
            get { return userFreeSpaceBuf; }
        }

        //===================================
        // INITIALIZATION
        public virtual void Init(IByteInputStream inputStream)
        {
            // The fields are read as a 10-char date, an 8-char time, a short, two ints, a short, a
            // 2-char flag, a short and 990 spare bytes. That totals 10+8+2+4+4+2+2+2+990 = 1024
            // bytes, and the connection opens each entry with a length of 1.
            base.ByteStream = inputStream;
            updateDate = ReadString(10);
            updateTime = ReadString(8);
            sizeofDrtPtrLst = ReadShort();
            nextFreeBlockAddress = ReadInt();

            pKeyDirAddress = ReadInt();
            // A zero or negative PKey directory address is rejected with ACRNEMAException before
            // the remaining fields are read.
            if (pKeyDirAddress <= 0)
            {
                throw (new ACRNEMAException("Invalid PKEY Dir address"));
            }
            // ReadShort sign-extends its result, so stored bytes FF FF come back as -1.
            noKBPKeyDir = ReadShort();

            omoFlag = ReadString(2);
            noSKeyDir = ReadShort();

            // Reading the spare bytes leaves the stream at the end of the 1024-byte entry; the
            // buffer stays reachable through UserFreeSpaceBuf.
            userFreeSpaceBuf = ReadBytes(990);	// just read it in, and throw it away;

            if (LogEvent.volumeInfo.isOn)
            {
                Log.LogInfo(LogEvent.volumeInfo, this.ToString());
            }
        }

        /// <summary>
        /// Lists every decoded field on its own line, leaving out the spare byte buffer.
        /// </summary>
        public override string ToString()
        {
            StringBuilder temp = new StringBuilder();

            temp.Append(SystemConstants.eol);
            temp.Append("Directory Entry ==>");
            temp.Append(SystemConstants.eol);
            temp.Append("    UpdateDate = ");
            temp.Append(updateDate);
            temp.Append(SystemConstants.eol);
            temp.Append("    UpdateTime = ");
            temp.Append(updateTime);
            temp.Append(SystemConstants.eol);
            temp.Append("    SizeofDrtPtrLst = ");
            temp.Append(sizeofDrtPtrLst);
            temp.Append(SystemConstants.eol);
            temp.Append("    NextFreeBlockAddress = ");
            temp.Append(nextFreeBlockAddress);
            temp.Append(SystemConstants.eol);
            temp.Append("    PKeyDirAddress = ");
            temp.Append(pKeyDirAddress);
            temp.Append(SystemConstants.eol);
            temp.Append("    NoKBPKeyDir = ");
            temp.Append(noKBPKeyDir);
            temp.Append(SystemConstants.eol);
            temp.Append("    OmoFlag = ");
            temp.Append(omoFlag);
            temp.Append(SystemConstants.eol);
            temp.Append("    NoSKeyDir = ");
            temp.Append(noSKeyDir);

            return temp.ToString();
        }
    }
}

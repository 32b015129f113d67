/*
 * Reads and checks the 14-byte header that starts a key directory: a 4-character type, the
 * directory length in KB, a peer value and the number of key entries. Init rejects a header whose
 * type differs from the expected one or whose count is negative. ReadKeys then uses the count to
 * decide how many keys to decode.
 */
using System.Text;

using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Exceptions;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.Access
{
	/// <summary>
	/// KeyDirectoryHeader and associated information 
	/// </summary>
    public sealed class KeyDirHeader : MODDecoder
    {
        //=============
        // MEMBERS
        private string directoryType; // = 4 bytes
        private int lengthInKBOfKeyDir; // = 4
        private int validPeer; // = 4
        private int nrOfKeyEntries; // = 2

        // Depracated
        /// <deprecated>
        /// </deprecated>
        public string DirectoryType
        {
            get { return directoryType; }
        }

        /// <summary>
        /// Returns the KB length that Init read; before Init it is 0.
        /// </summary>
        public int LengthInKBOfKeyDir()
        {
            return lengthInKBOfKeyDir;
        }

        public int ValidPeer
        {
            get { return validPeer; }
        }

        public int NrOfKeyEntries()
        {
            return nrOfKeyEntries;
        }

        //== Initialization
        public void Init(IByteInputStream inputStream, string keyType)
        {
            base.ByteStream = inputStream;
            directoryType = ReadString(4);
            // The type comparison ignores case, so with keyType "PKEY" a stored "pkey" also
            // passes. The connection asks for "PKEY" or "DOBJ".
            if (string.Compare(directoryType, keyType, true) != 0)
            {
                throw (new ACRNEMAException("Invalid Header for Keys:" + keyType));
            }
            lengthInKBOfKeyDir = ReadInt();
            validPeer = ReadInt();
            nrOfKeyEntries = ReadShort();
            // The count is a sign-extended short, so stored values from 0x8000 up read as negative
            // and are rejected. At most 32767 entries get through.
            if (nrOfKeyEntries < 0)
            {
                throw (new ACRNEMAException("Invalid number of entries for Keys:" + keyType));
            }

            if (LogEvent.keydirInfo.isOn)
            {
                Log.LogInfo(LogEvent.keydirInfo, ToString());
            }
        }

        public override string ToString()
        {
            StringBuilder temp = new StringBuilder();

            temp.Append(SystemConstants.eol);
            temp.Append("DirectoryHeader ==>");
            temp.Append(SystemConstants.eol);
            temp.Append("    Directory Type = ");
            temp.Append(directoryType);
            temp.Append(SystemConstants.eol);
            temp.Append("    Length of Key Dir in KB = ");
            temp.Append(lengthInKBOfKeyDir);
            temp.Append(SystemConstants.eol);
            temp.Append("    Valid Peer = ");
            temp.Append(validPeer);
            temp.Append(SystemConstants.eol);
            temp.Append("    Number Of Entries = ");
            temp.Append(nrOfKeyEntries);

            return temp.ToString();
        }
    }
}

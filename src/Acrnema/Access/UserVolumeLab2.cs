/*
 * Decodes the second user volume label of a MOD volume from the stream given to Init, reading its
 * identifier, version, closing date and completion status in one fixed sequence. IsValid then
 * checks the identifier, and ToString renders the decoded fields for the volume info log.
 */
using System.Text;

using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.Access
{
	/// <summary>
	///  Title: UserVolumeLab2 <P>
	/// Description: This is the second lump of data in the Volume object. We are interested in the ClosingDate
	/// and the CompletionStatus. </P>
	/// </summary>
    public class UserVolumeLab2 : MODDecoder
    {
        public virtual string LabelId
        {
            get { return labelId; }

        }

        private string labelId;
        private string labelVersion;
        private string volClosingDate;
        private int completionStatus;
        private byte[] reservedBuf;
        private int freeInfoLength;
        private byte[] emptySpace;

        /// <summary>
        /// The reads must stay in this order because each one advances the stream. The 494 reserved
        /// bytes and the 510 trailing bytes are read to move past their part of the label, and the
        /// closing date is kept as raw text.
        /// </summary>
        public virtual void Init(IByteInputStream inputStream)
        {
            base.ByteStream = inputStream;
            this.labelId = ReadString(4);
            this.labelVersion = ReadString(2);
            this.volClosingDate = ReadString(10);
            this.completionStatus = ReadShort();
            this.reservedBuf = ReadBytes(494);
            this.freeInfoLength = ReadShort();
            this.emptySpace = ReadBytes(510);

            if (LogEvent.volumeInfo.isOn)
            {
                Log.LogInfo(LogEvent.volumeInfo, ToString());
            }
        }

        public virtual bool IsValid
        {
            // Matches "VOL3" ignoring case under the invariant culture. Before Init, labelId is
            // null, which compares unequal and gives false.
            get { return string.Compare(this.LabelId, "VOL3", true, System.Globalization.CultureInfo.InvariantCulture) == 0; }
        }

        public override string ToString()
        {
            StringBuilder ss = new StringBuilder();
            ss.Append(SystemConstants.eol);
            ss.Append("Volume Label2 ==>");
            ss.Append(SystemConstants.eol);
            ss.Append("    LabelID = ");
            ss.Append(labelId);
            ss.Append(SystemConstants.eol);
            ss.Append("    LabelVersionNo = ");
            ss.Append(labelVersion);
            ss.Append(SystemConstants.eol);
            ss.Append("    VolClosingDate = ");
            ss.Append(volClosingDate);
            ss.Append(SystemConstants.eol);
            ss.Append("    CompletionStatus = ");
            ss.Append(completionStatus);
            ss.Append(SystemConstants.eol);
            ss.Append("    FreeInfoLength = ");
            ss.Append(freeInfoLength);
            return ss.ToString();
        }
    }
}

/*
 * Reads a volume label header from a byte stream into fields, using the read helpers inherited
 * from MODDecoder, and exposes the label and volume identifiers. Callers call Init first: until
 * then every field keeps its default, so LabelId and VolumeId return null and IsValid is false.
 * IsValid treats the header as a volume label only when its 4-character identifier matches "VOL1",
 * and ToString renders the decoded fields as text for the volume log.
 */
using System.Globalization;
using System.Text;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

/// <summary>
/// This class models the header containing content exposed on
/// CDRs and DVDs but not on disk volumes
/// </summary>
namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.Access
{
	public class VolumeLab : MODDecoder
	{
		private string /* LabelID */ labelId;
		private string /* LabelVersionNo */ labelVersionNo;
		private string /* SpiDoc6VersionNo */ spiDoc6VersionNo;
		private int /* BadBlockHandling */ badBlockHandling;
		private string /* VolumeId */ volumeId;
		private string /* LabelCreationDate */ labelCreationDate;
		private string /* LabelCreationTime */ labelCreationTime;
		private string /* InstitutionName */ institutionName;
		private string /* MediumType */ mediumType;
		private int /* FormattedDiskCapacity */ formattedDiskCapacity;
		private int /* SpiSpaceLimit */ spiSpaceLimit;
		private string /* DriveManufacturerId */ driveManufacturerId;
		private int /* FreeInfoLength */ freeInfoLength;
		private byte[] /* Reserved */ reservedBuf;
		private byte[] /* Empty */ emptySpace;

		#region Volume Label Members

		public virtual string LabelId
		{
			get { return labelId; }
		}

		public virtual string VolumeId
		{
			get { return volumeId; }
		}

		/// <summary>
		/// Each field is read straight from the stream in a fixed sequence. That sequence is the
		/// header layout, so any read that is added, dropped, resized or moved shifts every field
		/// after it.
		/// </summary>
		public virtual void Init(Zentevik.EvvaVex.Private.Interfaces.Utilities.IO.IByteInputStream inputStream)
		{
			// The stream is set on the base class before any read, because every read below uses
			// the helpers inherited from MODDecoder.
			base.ByteStream = inputStream;
			labelId								= ReadString(4);
			labelVersionNo						= ReadString(2);
			spiDoc6VersionNo					= ReadString(4);
			badBlockHandling					= ReadShort();
			volumeId							= ReadString(8);
			labelCreationDate					= ReadString(10);
			labelCreationTime					= ReadString(8);
			institutionName						= ReadString(64); 
			formattedDiskCapacity				= ReadInt();
			spiSpaceLimit						= ReadInt(); 
			driveManufacturerId					= ReadString(16);
			// The medium type follows the drive manufacturer id in the stream, even though its
			// field is declared earlier. The read order is the one that must match the data.
			mediumType							= ReadString(4);
			reservedBuf							= ReadBytes(382);
			freeInfoLength						= ReadShort();
			emptySpace							= ReadBytes(510);

			// The text is built only when this log event is on, which saves the cost of ToString
			// on every Init.
			if (LogEvent.volumeInfo.isOn)
			{
				Log.LogInfo(LogEvent.volumeInfo, this.ToString());
			}
		}

		public virtual bool IsValid
		{
			get
			{
				// The compare ignores case and culture, so "vol1" also passes. A null LabelId, as
				// before Init, compares less than "VOL1", so the result is false.
				return (string.Compare(this.LabelId, "VOL1", true, CultureInfo.InvariantCulture) == 0);
			}
		}

		#endregion


		/// <summary>
		/// The reserved and empty byte blocks are left out, and the text starts with a line break
		/// but has none after FreeInfoLength.
		/// </summary>
		public override string ToString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append(SystemConstants.eol);
			stringBuilder.Append("Volume Label ==>");
			stringBuilder.Append(SystemConstants.eol);
			stringBuilder.Append("    LabelID = ");
			stringBuilder.Append(labelId);
			stringBuilder.Append(SystemConstants.eol);
			stringBuilder.Append("    LabelVersionNo = ");
			stringBuilder.Append(labelVersionNo);
			stringBuilder.Append(SystemConstants.eol);
			stringBuilder.Append("    SpiDoc6VersionNo = ");
			stringBuilder.Append(spiDoc6VersionNo);
			stringBuilder.Append(SystemConstants.eol);
			stringBuilder.Append("    BadBlockHandling = ");
			stringBuilder.Append(badBlockHandling);
			stringBuilder.Append(SystemConstants.eol);
			stringBuilder.Append("    VolumeId = ");
			stringBuilder.Append(volumeId);
			stringBuilder.Append(SystemConstants.eol);
			stringBuilder.Append("    LabelCreationDate = ");
			stringBuilder.Append(labelCreationDate);
			stringBuilder.Append(SystemConstants.eol);
			stringBuilder.Append("    LabelCreationTime = ");
			stringBuilder.Append(labelCreationTime);
			stringBuilder.Append(SystemConstants.eol);
			stringBuilder.Append("    InstitutionName = ");
			stringBuilder.Append(institutionName);
			stringBuilder.Append(SystemConstants.eol);
			stringBuilder.Append("    MediumType = ");
			stringBuilder.Append(mediumType);
			stringBuilder.Append(SystemConstants.eol);
			stringBuilder.Append("    FormattedDiskCapacity = ");
			stringBuilder.Append(formattedDiskCapacity);
			stringBuilder.Append(SystemConstants.eol);
			stringBuilder.Append("    SpiSpaceLimit = ");
			stringBuilder.Append(spiSpaceLimit);
			stringBuilder.Append(SystemConstants.eol);
			stringBuilder.Append("    DriveManufacturerId = ");
			stringBuilder.Append(driveManufacturerId);
			stringBuilder.Append(SystemConstants.eol);
			stringBuilder.Append("    FreeInfoLength = ");
			stringBuilder.Append(freeInfoLength);
			return stringBuilder.ToString();
		}
	}
}

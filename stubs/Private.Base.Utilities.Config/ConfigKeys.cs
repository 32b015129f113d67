// Stand-in for the platform's configuration keys: tags of the attributes of a DICOM connection's configuration data object.
namespace Zentevik.EvvaVex.Private.Base.Utilities.Config
{
    public static class ConfigKeys
    {
        /// <summary>Item of logging properties for what is written (data sets, command sets, their folder).</summary>
        public const uint DicomConnectionLoggingProperties = 0x300117A0;
        /// <summary>Item of logging properties for what is read (decoded on the fly).</summary>
        public const uint DicomConnectionDecodeOneTheFlyProperties = 0x300117A1;
        public const uint AddDataGroupLengthAttributes = 0x300117A2;
        /// <summary>"TRUE": dump data sets.</summary>
        public const uint LogData = 0x300117A3;
        /// <summary>"TRUE": dump command sets and meta headers.</summary>
        public const uint LogAsCmd = 0x300117A4;
        /// <summary>Folder of the dumps.</summary>
        public const uint ToLogDir = 0x300117A5;
        public const uint UseSubDir = 0x300117A6;
        public const uint AllowIllegalDicomCharacters = 0x300117A7;
        /// <summary>Sequence of (context, target character set) items.</summary>
        public const uint AllowIllegalDicomCharactersMapping = 0x300117A8;
        public const uint AllowIllegalDicomCharactersContext = 0x300117A9;
        public const uint AllowIllegalDicomCharactersTargetCharacterSet = 0x300117AA;
        public const uint LogIllegalDicomCharacters = 0x300117AB;
        public const uint GenerateBotOnCompress = 0x300117AC;
        public const uint FactoryMemorySharingLabel = 0x300117AD;
        /// <summary>Preferred Specific Character Set terms for writing.</summary>
        public const uint PreferredCharacterSets = 0x300117AE;
    }
}

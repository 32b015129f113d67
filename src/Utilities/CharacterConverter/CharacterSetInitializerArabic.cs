/*
 * Builds the ISO_IR 127 repertoire as a single-byte converter with both a G0 and a G1 escape. That
 * converter reports byte codes below 128 as G0 and all other nonzero codes as G1.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
	
    #region Using Directives

    #endregion
 
    public sealed class CharacterSetInitializerArabic : CharacterSetInitializer
    {
        private const bool supportsSeparator = true;
        private static readonly byte[] g0Escape = new byte[] {0x1b, 0x28, 0x42}; // HEX: 1b 28 42 ASCII: (B
        private static readonly byte[] g1Escape = new byte[] {0x1b, 0x2d, 0x47}; // HEX: 1b 2d 47 ASCII: -G
        private const int g0Id = 6;
        private const int g1Id = 127;
        private const string definedTerm = "ISO_IR 127";
        private const string definedTermCe = "ISO 2022 IR 127";
        
        /// <summary>
        /// Each call returns a fresh converter whose lookup tables stay null until SetTables fills
        /// them.
        /// </summary>
        internal override CharacterConverter Create(int mcsid)
        {
            CharacterConverter theConverter = new CharacterConverterSingleByte(
                mcsid,
                supportsSeparator,
                g0Escape, g1Escape, 
                g0Id, g1Id,
                definedTerm,
                definedTermCe);
            return theConverter;
        }
    }
}

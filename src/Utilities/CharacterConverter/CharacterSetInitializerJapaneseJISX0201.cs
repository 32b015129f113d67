/*
 * Builds ISO_IR 13 as a single-byte converter. Unlike the other single-byte initializers, its set
 * ids are 14 and 13 rather than 6 for G0.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
	
    #region Using Directives

    #endregion
 
    public sealed class CharacterSetInitializerJapaneseJISX0201 : CharacterSetInitializer
    {
        private const bool supportsSeparator = true;
        private static readonly byte[] g0Escape = new byte[] {0x1b, 0x28, 0x4A}; // HEX: 1b 28 4a ASCII: (J
        private static readonly byte[] g1Escape = new byte[] {0x1b, 0x29, 0x49}; // HEX: 1b 29 49 ASCII: )I
        private const int g0Id = 14;
        private const int g1Id = 13;
        private const string definedTerm = "ISO_IR 13";
        private const string definedTermCe = "ISO 2022 IR 13";
        
        /// <summary>
        /// As with the other single-byte initializers, the returned converter cannot encode or
        /// decode until SetTables supplies its maps.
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

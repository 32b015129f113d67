namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
	
    #region Using Directives

    #endregion
 
    /*
     * CharacterSetInitializerJapaneseJISX0212:
     *
     * In the DICOM standard Table-D.4-1 this is implied thruogh the JISX0201Escape : 1B 28 4A
     * It needs to be implemented though for  (tag 0108,0005) - Retrieve AE Title , 
     */
    public sealed class CharacterSetInitializerJapaneseJISX0212 : CharacterSetInitializer
    {
        /// <summary>
        /// Two-byte set designated with the four-byte escape ESC $ ( D.
        /// </summary>
        private const bool supportsSeparator = false;
        private static readonly byte[] g0Escape = new byte[] {0x1b, 0x24, 0x28, 0x44}; // HEX: 1b 24 28 44 ASCII: $(D
        private const byte[] g1Escape = null;

        private const int g0Id = 159;
        private const int g1Id = 0;
        /// <summary>
        /// Only the code-extension term exists, so this set always needs its escape.
        /// </summary>
        private const string definedTerm = null;
        private const string definedTermCe = "ISO 2022 IR 159";
        
        internal override CharacterConverter Create(int mcsid)
        {

            // Double-byte converter with G0 only. The G1 arguments are null and 0.
            CharacterConverter theConverter = new CharacterConverterDoubleByte(
                mcsid,
                supportsSeparator,
                g0Escape, null,
                g0Id, g1Id,
                null,
                definedTermCe);

            return theConverter;
        }
    }
}

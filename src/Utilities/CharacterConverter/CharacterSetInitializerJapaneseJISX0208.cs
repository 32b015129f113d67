namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
	
    #region Using Directives

    #endregion
 
    /*
     * CharacterSetInitializerJapaneseJISX0208:
     *
     * In the DICOM standard Table-D.4-1 this is implied thruogh the JISX0201Escape : 1B 28 4A
     * It needs to be implemented though for  (tag 0108,0005) - Retrieve AE Title , 
     */
    public sealed class CharacterSetInitializerJapaneseJISX0208 : CharacterSetInitializer
    {
        /// <summary>
        /// Two-byte kanji set, reachable only through its G0 escape ESC $ B.
        /// </summary>
        private const bool supportsSeparator = false;
        private static readonly byte[] g0Escape = new byte[] {0x1b, 0x24, 0x42}; // HEX: 1b 24 42 ASCII: $B
        private const byte[]  g1Escape = null; 
        private const int g0Id = 87;
        private const int g1Id = 0;
        /// <summary>
        /// There is no plain defined term, only the code-extension one, so this set is never
        /// selected without escapes.
        /// </summary>
        private const string definedTerm = null;  
        private const string definedTermCe = "ISO 2022 IR 87";
        
        internal override CharacterConverter Create(int mcsid)
        {

            // Both the G1 escape and the G1 id are passed as null/0 because this set occupies G0
            // only.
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

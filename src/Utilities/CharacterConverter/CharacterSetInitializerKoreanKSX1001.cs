namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
	
    #region Using Directives

    #endregion
 
    /*
     * CharacterSetInitializerKoreanKSX1001:
     *
     * In the DICOM standard Table-D.4-1 this is implied thruogh the G0 : ASCII
     * It needs to be implemented though for  (tag 0108,0005) - Retrieve AE Title , 
     */
    public sealed class CharacterSetInitializerKoreanKSX1001 : CharacterSetInitializer
    {
        /// <summary>
        /// Two-byte Korean set living in G1 only, designated with ESC $ ) C.
        /// </summary>
        private const bool supportsSeparator = false;
        private const byte[] g0Escape = null;
        private static readonly byte[] g1Escape = new byte[] {0x1b, 0x24, 0x29, 0x43}; // HEX: 1b 24 29 43 ASCII: $)C
        /// <summary>
        /// The G0 id is 0 because this converter does not handle ASCII itself.
        /// </summary>
        private const int g0Id = 0;
        private const int g1Id = 149;
        private const string definedTerm = null;
        private const string definedTermCe = "ISO 2022 IR 149";
        
        internal override CharacterConverter Create(int mcsid)
        {
            // The G0 escape is null, so ASCII parts of the text must be handled by a different
            // converter.
            CharacterConverter theConverter = new CharacterConverterDoubleByte(
                mcsid,
                supportsSeparator,
                null, g1Escape,
                g0Id /*in ISO-IR-149 the g0Id is DS Ascii, not implemeted by decoding and encoding ASCII : g0Id = 6 */,
                g1Id,
                null,
                definedTermCe);

            return theConverter;
        }

    }
}

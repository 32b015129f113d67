namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
	
    #region Using Directives

    #endregion

    /// <summary>
    /// The constructor of the allowed character repertoire with its allowed escape sequences
    /// </summary>
    /// IR : Cyrillic        ISO 8859
    ///  _________________________________________________    
    /// | G0 INIT.(LS0): HEX : 1B 28 42   ASCII : (B       |
    /// | G1 INIT.(LS1R) HEX : 1B 2D 4C   ASCII : -L       |
    ///  -------------------------------------------------
    /// abstract class extended from 
    ///  <see cref="CharacterSetInitializer"> CharacterSetInitializer</see>

    public sealed class CharacterSetInitializerCyrillic : CharacterSetInitializer
    {
        /// <summary>
        /// G0 is switched back with ESC ( B, the same escape used by the other ISO 8859 sets in
        /// this folder.
        /// </summary>
        private static readonly byte[] g0Escape = new byte[] {0x1b, 0x28, 0x42}; // HEX: 1b 28 42 ASCII: (B
        private static readonly byte[] g1Escape = new byte[] {0x1b, 0x2d, 0x4c}; // HEX: 1b 2d 4c ASCII: -L
        private const bool supportsSeparator = true;

        private const int g0Id = 6;
        /// <summary>
        /// G1 id and both defined terms must name the same set, so change them together.
        /// </summary>
        private const int g1Id = 144;
        private const string definedTerm = "ISO_IR 144";
        private const string definedTermCe = "ISO 2022 IR 144";
        
        /// <summary>
        /// Builds a single-byte converter. The tables are set later through SetTables.
        /// </summary>
        internal override CharacterConverter Create(int mcsid)
        {
            CharacterConverter theConverter = new CharacterConverterSingleByte(
                mcsid,
                supportsSeparator,
                g0Escape, g1Escape,
                g0Id, g1Id,
                definedTerm,
                definedTermCe) ;

            return theConverter;
        }
    }
}

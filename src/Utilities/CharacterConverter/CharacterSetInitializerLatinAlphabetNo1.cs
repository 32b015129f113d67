namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
    #region Using Directives

    #endregion

    /// <summary>
    /// The constructor of the allowed character repertoire with its allowed escape sequences
    /// </summary>
    /// IR : Latin Alphabet #1        ISO 8859
    ///  _________________________________________________    
    /// | G0 INIT.(LS0): HEX : 1B 28 42   ASCII : (B       |
    /// | G1 INIT.(LS1R) HEX : 1B 2D 41   ASCII : -A       |
    ///  -------------------------------------------------
    /// abstract class extended from 
    ///  <see cref="CharacterSetInitializer"> CharacterSetInitializer</see>
    public sealed class CharacterSetInitializerLatinAlphabetNo1 : CharacterSetInitializer
    {
        /// <summary>
        /// Latin-1 uses ESC ( B for G0 and ESC - A for G1.
        /// </summary>
        private static readonly byte[] g0Escape = new byte[] {0x1b, 0x28, 0x42}; // HEX: 1b 28 42 ASCII: (B
        private static readonly byte[] g1Escape = new byte[] {0x1b, 0x2d, 0x41}; // HEX: 1b 2d 41 ASCII: -A
        private const bool supportsSeparator = true;

        private const int g0Id = 6;
        private const int g1Id = 100;
        /// <summary>
        /// The plain term selects this set without escapes. The second term applies when code
        /// extensions are in use.
        /// </summary>
        private const string definedTerm = "ISO_IR 100";
        private const string definedTermCe = "ISO 2022 IR 100";
                
        /// <summary>
        /// Returns a new single-byte converter. The same static escape arrays are shared across
        /// instances.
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

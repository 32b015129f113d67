namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
    #region Using Directives

    #endregion
    
    /// <summary>
    /// The constructor of the allowed character repertoire with its allowed escape sequences
    /// </summary>
    /// IR : Hebrew        ISO 8859
    ///  _________________________________________________    
    /// | G0 INIT.(LS0): HEX : 1B 28 42   ASCII : (B       |
    /// | G1 INIT.(LS1R) HEX : 1B 2D 48   ASCII : -H       |
    ///  -------------------------------------------------
    /// abstract class extended from 
    ///  <see cref="CharacterSetInitializer"> CharacterSetInitializer</see>
    public sealed class CharacterSetInitializerHebrew: CharacterSetInitializer
    {
        /// <summary>
        /// G1 is designated with ESC - H. Hebrew is single-byte with ASCII in G0.
        /// </summary>
        private static readonly byte[] g0Escape = new byte[] {0x1b, 0x28, 0x42}; // HEX: 1b 28 42 ASCII: (B
        private static readonly byte[] g1Escape = new byte[] {0x1b, 0x2d, 0x48}; // HEX: 1b 2d 48 ASCII: -H        

        private const bool supportsSeparator = true;

        private const int g0Id = 6;
        private const int g1Id = 138;
        private const string definedTerm = "ISO_IR 138";
        /// <summary>
        /// The plain term applies to a single set without code extensions.
        /// </summary>
        private const string definedTermCe = "ISO 2022 IR 138";
        
        /// <summary>
        /// Returns a new single-byte converter for the Hebrew tables.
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

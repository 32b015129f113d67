namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
    #region Using Directives

    #endregion 

    /// <summary>
    /// The constructor of the allowed character repertoire with its allowed escape sequences
    /// </summary>
    /// IR : Greek        ISO 8859
    ///  _________________________________________________    
    /// | G0 INIT.(LS0): HEX : 1B 28 42   ASCII : (B       |
    /// | G1 INIT.(LS1R) HEX : 1B 2D 46   ASCII : -F       |
    ///  -------------------------------------------------
    /// abstract class extended from 
    ///  <see cref="CharacterSetInitializer"> CharacterSetInitializer</see>

    public sealed class CharacterSetInitializerGreek: CharacterSetInitializer
    {
        /// <summary>
        /// G1 is designated with ESC - F. Greek is single-byte with ASCII in G0.
        /// </summary>
        private static readonly byte[] g0Escape = new byte[] {0x1b, 0x28, 0x42}; //HEX: 1b 28 42 ASCII: (B
        private static readonly byte[] g1Escape = new byte[] {0x1b, 0x2d, 0x46}; //HEX: 1b 2d 46 ASCII: -F

        private const bool supportsSeparator = true;

        private const int g0Id = 6;
        private const int g1Id = 126;
        private const string definedTerm = "ISO_IR 126";
        /// <summary>
        /// This term is used only when code extensions are active.
        /// </summary>
        private const string definedTermCe = "ISO 2022 IR 126";

        /// <summary>
        /// Returns a new converter. Table loading happens elsewhere.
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

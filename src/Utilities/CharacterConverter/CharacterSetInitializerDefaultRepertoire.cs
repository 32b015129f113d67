namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
    #region Using Directives

    #endregion

    /// <summary>
    /// The constructor of the allowed character repertoire with its allowed escape sequences
    /// </summary>
    /// IR : Default Repertoire(ECMA-94)          ISO 646 : International Reference Version  see also ISO 10646(Unicode)
    ///  _________________________________________________    
    /// | G0 INIT.(LS0): HEX : 1B 28 42   ASCII : (B       |
    ///  -------------------------------------------------
    /// abstract class extended from 
    ///  <see cref="CharacterSetInitializer"> CharacterSetInitializer</see>

    public sealed class CharacterSetInitializerDefaultRepertoire : CharacterSetInitializer
    {
        /// <summary>
        /// The default repertoire has a G0 escape only. With no G1 half, g1Escape is null and g1Id
        /// is 0.
        /// </summary>
        private static readonly byte[] g0Escape = new byte[] {0x1b, 0x28, 0x42}; // HEX: 1b 28 42 ASCII: (B
        private const byte[] g1Escape = null;

        private const bool supportsSeparator = true;

        private const int g0Id = 6;
        private const int g1Id = 0;
        /// <summary>
        /// This term names plain ASCII. Bytes outside G0 are limited to what its tables define.
        /// </summary>
        private const string definedTerm = "ISO_IR 6";
        private const string definedTermCe = "ISO 2022 IR 6";


        /// <summary>
        /// Each call returns a separate single-byte converter with the ASCII designations.
        /// </summary>
        internal override CharacterConverter Create(int mcsid)
        {
            // return a Character Converter object definition            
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

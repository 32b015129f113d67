/*
 * Builds ISO_IR 192 as a multibyte converter with no escape sequences and with the separator flag
 * cleared.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
    #region Using Directives

    #endregion
    /// abstract class extended from 
    ///  <see cref="CharacterSetInitializer"> CharacterSetInitializer</see>

    internal sealed class CharacterSetInitializerISOIR192 : CharacterSetInitializer
    {
        private const bool supportsSeparator = false;

        // ISO_IR 192 is used without escape sequences
        private const byte[] g0Escape = null;
        private const byte[] g1Escape = null;

        private const int g0Id = 10646;
        private const int g1Id = 10646;

        /// <summary>
        /// The multibyte converter compares this term case-insensitively and requests UTF-8
        /// instead, so any spelling change other than case loses that mapping.
        /// </summary>
        private const string definedTerm = "ISO_IR 192";
        private const string definedTermCe = "ISO_IR 192";

        internal override CharacterConverter Create(int mcsid)
        {           
            // Encode on this converter empties the input buffer and returns the number of bytes
            // written, not the number of chars.
            CharacterConverter theConverter = new CharacterConverterMultiByte(
                mcsid,
                supportsSeparator,
                null, null,               /* empty, no escape sequences*/
                g0Id, g1Id,
                definedTerm, definedTermCe);                                     
            return theConverter;
        }

    }
}

/*
 * Builds GB18030 as a multibyte converter, which passes whole buffers to a .NET Encoding instead
 * of using G0/G1 lookup tables. Its G0 and G1 encode and decode methods throw FailException.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
    #region Using Directives

    #endregion

    /// <summary>
    /// </summary>
    /// IR : GB18030       
    ///  _________________________________________________    
    /// | no escape sequences                              |
    ///  -------------------------------------------------
    /// abstract class extended from 
    ///  <see cref="CharacterSetInitializer"> CharacterSetInitializer</see>
    
    internal sealed class CharacterSetInitializerGB18030 : CharacterSetInitializer
    {
        private const bool supportsSeparator = true;

        // GB 18030 has no escape sequences
        private const byte[] g0Escape = null;
        private const byte[] g1Escape = null;

        private const int g0Id = 18030;
        private const int g1Id = 18030;

        /// <summary>
        /// CharacterConverterMultiByte passes its DefinedTerm to Encoding.GetEncoding, so this
        /// string has to be an encoding name the runtime recognizes.
        /// </summary>
        private const string definedTerm = "GB18030";
        private const string definedTermCe = "GB18030";

        internal override CharacterConverter Create(int mcsid)
        {           
            // The encoding is resolved lazily on the first Encode or Decode, so an unknown name
            // fails there rather than here.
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

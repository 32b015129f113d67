namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
    /// <summary>
    /// (<b>Double Byte Character Set</b> ) 
    /// the loader class for the <b>KorsisoKSX1001 character set</b>
    /// </summary>
    public sealed partial class CharacterSetLoaderKoreanKSX1001 : CharacterSetLoaderDoubleByte
    {
        /// <summary>
        /// Fills the KS X 1001 lookup tables on the given converter in six sections, each added by
        /// its own method call.
        /// </summary>
        protected internal override void BuildTables(CharacterConverter c)
        {
            addA(c);
            addB(c);
            addC(c);
            addD(c);
            addE(c);
            addF(c);
        }
    }
}

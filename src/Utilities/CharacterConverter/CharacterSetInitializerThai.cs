/*
 * Supplies the ISO_IR 166 single-byte converter by passing its fixed escapes, set ids and defined
 * terms, plus the caller's mcsid, to CharacterConverterSingleByte; each Create call builds a new
 * converter.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter {
    public sealed class CharacterSetInitializerThai : CharacterSetInitializer
    {
        static readonly private byte[] g0Escape = new byte[] { 0x1b, 0x28, 0x42 };
        /// <summary>
        /// The G1 escape and g1Id 166 set this initializer apart from the Latin ones, whose G0
        /// escape and g0Id it shares.
        /// </summary>
        static readonly private byte[] g1Escape = new byte[] { 0x1b, 0x2d, 0x54 };
        private const bool supportsSeparator = true;
        private const int g0Id = 6;
        private const int g1Id = 166;
        private const string definedTerm = "ISO_IR 166";
        private const string definedTermCe = "ISO 2022 IR 166";

        internal override CharacterConverter Create(int mcsid)
        {
            CharacterConverter converter = new CharacterConverterSingleByte(mcsid, supportsSeparator,
                g0Escape, g1Escape, g0Id, g1Id,
                definedTerm,
                definedTermCe);
            return converter;
        }
    }
}

/*
 * Fills a single-byte converter with a Greek repertoire: BuildTables, run inside the inherited
 * Load, sends each pair through AddCharacter, which writes both lookup directions. Bytes 0x20–0x7e
 * keep their ASCII chars. The upper half starts with symbols whose char code equals the byte and
 * then runs into Greek letters in the U+03xx block. Bytes 0x00–0x1f, 0x7f–0x9f, 0xa4, 0xa5, 0xaa,
 * 0xae, 0xd2 and 0xff are never added.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
    public sealed class CharacterSetLoaderGreek : CharacterSetLoaderSingleByte
    {
        // this table is only used to load the character converter.
        // in principle, this information is available also in the resources
        // but it is faster to do it using this table in code

        protected internal override void BuildTables(CharacterConverter c)
        {
            // This block up to 0x7e matches the default repertoire loader, so ASCII text maps
            // one-for-one; for example, 0x41 maps to 'A'.
            AddCharacter(0x20, ' ', c);
            AddCharacter(0x21, '!', c);
            AddCharacter(0x22, '\"', c);
            AddCharacter(0x23, '#', c);
            AddCharacter(0x24, '$', c);
            AddCharacter(0x25, '%', c);
            AddCharacter(0x26, '&', c);
            AddCharacter(0x27, '\'', c);
            AddCharacter(0x28, '(', c);
            AddCharacter(0x29, ')', c);
            AddCharacter(0x2a, '*', c);
            AddCharacter(0x2b, '+', c);
            AddCharacter(0x2c, ',', c);
            AddCharacter(0x2d, '-', c);
            AddCharacter(0x2e, '.', c);
            AddCharacter(0x2f, '/', c);
            AddCharacter(0x30, '0', c);
            AddCharacter(0x31, '1', c);
            AddCharacter(0x32, '2', c);
            AddCharacter(0x33, '3', c);
            AddCharacter(0x34, '4', c);
            AddCharacter(0x35, '5', c);
            AddCharacter(0x36, '6', c);
            AddCharacter(0x37, '7', c);
            AddCharacter(0x38, '8', c);
            AddCharacter(0x39, '9', c);
            AddCharacter(0x3a, ':', c);
            AddCharacter(0x3b, ';', c);
            AddCharacter(0x3c, '<', c);
            AddCharacter(0x3d, '=', c);
            AddCharacter(0x3e, '>', c);
            AddCharacter(0x3f, '?', c);
            AddCharacter(0x40, '@', c);
            AddCharacter(0x41, 'A', c);
            AddCharacter(0x42, 'B', c);
            AddCharacter(0x43, 'C', c);
            AddCharacter(0x44, 'D', c);
            AddCharacter(0x45, 'E', c);
            AddCharacter(0x46, 'F', c);
            AddCharacter(0x47, 'G', c);
            AddCharacter(0x48, 'H', c);
            AddCharacter(0x49, 'I', c);
            AddCharacter(0x4a, 'J', c);
            AddCharacter(0x4b, 'K', c);
            AddCharacter(0x4c, 'L', c);
            AddCharacter(0x4d, 'M', c);
            AddCharacter(0x4e, 'N', c);
            AddCharacter(0x4f, 'O', c);
            AddCharacter(0x50, 'P', c);
            AddCharacter(0x51, 'Q', c);
            AddCharacter(0x52, 'R', c);
            AddCharacter(0x53, 'S', c);
            AddCharacter(0x54, 'T', c);
            AddCharacter(0x55, 'U', c);
            AddCharacter(0x56, 'V', c);
            AddCharacter(0x57, 'W', c);
            AddCharacter(0x58, 'X', c);
            AddCharacter(0x59, 'Y', c);
            AddCharacter(0x5a, 'Z', c);
            AddCharacter(0x5b, '[', c);
            AddCharacter(0x5c, '\\', c);
            AddCharacter(0x5d, ']', c);
            AddCharacter(0x5e, '^', c);
            AddCharacter(0x5f, '_', c);
            AddCharacter(0x60, '`', c);
            AddCharacter(0x61, 'a', c);
            AddCharacter(0x62, 'b', c);
            AddCharacter(0x63, 'c', c);
            AddCharacter(0x64, 'd', c);
            AddCharacter(0x65, 'e', c);
            AddCharacter(0x66, 'f', c);
            AddCharacter(0x67, 'g', c);
            AddCharacter(0x68, 'h', c);
            AddCharacter(0x69, 'i', c);
            AddCharacter(0x6a, 'j', c);
            AddCharacter(0x6b, 'k', c);
            AddCharacter(0x6c, 'l', c);
            AddCharacter(0x6d, 'm', c);
            AddCharacter(0x6e, 'n', c);
            AddCharacter(0x6f, 'o', c);
            AddCharacter(0x70, 'p', c);
            AddCharacter(0x71, 'q', c);
            AddCharacter(0x72, 'r', c);
            AddCharacter(0x73, 's', c);
            AddCharacter(0x74, 't', c);
            AddCharacter(0x75, 'u', c);
            AddCharacter(0x76, 'v', c);
            AddCharacter(0x77, 'w', c);
            AddCharacter(0x78, 'x', c);
            AddCharacter(0x79, 'y', c);
            AddCharacter(0x7a, 'z', c);
            AddCharacter(0x7b, '{', c);
            AddCharacter(0x7c, '|', c);
            AddCharacter(0x7d, '}', c);
            AddCharacter(0x7e, '~', c);
            // From 0xa0 on, most symbols keep char code = byte (0xa3 gives U+00A3). The exceptions
            // are 0xa1, 0xa2, 0xaf and most bytes from 0xb4 onward.
            AddCharacter(0xa0, '\u00a0', c);
            // These two map into U+02xx, so they need a separate unicodeToByte row 0x02: U+02BD
            // lands at [0x02][0xbd] = 0xa1.
            AddCharacter(0xa1, '\u02bd', c);
            AddCharacter(0xa2, '\u02bc', c);
            AddCharacter(0xa3, '\u00a3', c);
            // Bytes 0xa4 and 0xa5 are skipped just before this, so no char encodes to them.
            AddCharacter(0xa6, '\u00a6', c);
            AddCharacter(0xa7, '\u00a7', c);
            AddCharacter(0xa8, '\u00a8', c);
            AddCharacter(0xa9, '\u00a9', c);
            // 0xaa is skipped between 0xa9 and 0xab, and 0xae between 0xad and 0xaf, so neither
            // byte gets an entry.
            AddCharacter(0xab, '\u00ab', c);
            AddCharacter(0xac, '\u00ac', c);
            AddCharacter(0xad, '\u00ad', c);
            // U+2015 is the only char above U+03FF here, so a whole 256-byte row 0x20 is allocated
            // for one entry at [0x20][0x15] = 0xaf.
            AddCharacter(0xaf, '\u2015', c);
            AddCharacter(0xb0, '\u00b0', c);
            AddCharacter(0xb1, '\u00b1', c);
            AddCharacter(0xb2, '\u00b2', c);
            AddCharacter(0xb3, '\u00b3', c);
            // From here the Greek chars follow char = byte + 0x2d0: 0xb4 + 0x2d0 = 0x384, and 0xc1
            // + 0x2d0 = 0x391. Only 0xb7, 0xbb and 0xbd break the rule and keep their U+00xx
            // codes.
            AddCharacter(0xb4, '\u0384', c);
            AddCharacter(0xb5, '\u0385', c);
            AddCharacter(0xb6, '\u0386', c);
            // Interleaved U+00xx entries like this one go into row 0x00, not row 0x03, so the row
            // is chosen per char, not per block of bytes.
            AddCharacter(0xb7, '\u00b7', c);
            AddCharacter(0xb8, '\u0388', c);
            AddCharacter(0xb9, '\u0389', c);
            AddCharacter(0xba, '\u038a', c);
            AddCharacter(0xbb, '\u00bb', c);
            AddCharacter(0xbc, '\u038c', c);
            AddCharacter(0xbd, '\u00bd', c);
            AddCharacter(0xbe, '\u038e', c);
            AddCharacter(0xbf, '\u038f', c);
            // 0xc0 maps to U+0390 by the same offset, just before the run that starts at 0xc1.
            AddCharacter(0xc0, '\u0390', c);
            AddCharacter(0xc1, '\u0391', c);
            AddCharacter(0xc2, '\u0392', c);
            AddCharacter(0xc3, '\u0393', c);
            AddCharacter(0xc4, '\u0394', c);
            AddCharacter(0xc5, '\u0395', c);
            AddCharacter(0xc6, '\u0396', c);
            AddCharacter(0xc7, '\u0397', c);
            AddCharacter(0xc8, '\u0398', c);
            AddCharacter(0xc9, '\u0399', c);
            AddCharacter(0xca, '\u039a', c);
            AddCharacter(0xcb, '\u039b', c);
            AddCharacter(0xcc, '\u039c', c);
            AddCharacter(0xcd, '\u039d', c);
            AddCharacter(0xce, '\u039e', c);
            AddCharacter(0xcf, '\u039f', c);
            AddCharacter(0xd0, '\u03a0', c);
            AddCharacter(0xd1, '\u03a1', c);
            // 0xd2 is skipped, so the run jumps from U+03A1 to U+03A3 and row 0x03 holds no byte
            // for U+03A2.
            AddCharacter(0xd3, '\u03a3', c);
            AddCharacter(0xd4, '\u03a4', c);
            AddCharacter(0xd5, '\u03a5', c);
            AddCharacter(0xd6, '\u03a6', c);
            AddCharacter(0xd7, '\u03a7', c);
            AddCharacter(0xd8, '\u03a8', c);
            AddCharacter(0xd9, '\u03a9', c);
            AddCharacter(0xda, '\u03aa', c);
            AddCharacter(0xdb, '\u03ab', c);
            AddCharacter(0xdc, '\u03ac', c);
            AddCharacter(0xdd, '\u03ad', c);
            AddCharacter(0xde, '\u03ae', c);
            AddCharacter(0xdf, '\u03af', c);
            // Example in the lower-case run: 0xe1 + 0x2d0 = 0x3b1, stored as
            // unicodeToByte[0x03][0xb1] = 0xe1.
            AddCharacter(0xe0, '\u03b0', c);
            AddCharacter(0xe1, '\u03b1', c);
            AddCharacter(0xe2, '\u03b2', c);
            AddCharacter(0xe3, '\u03b3', c);
            AddCharacter(0xe4, '\u03b4', c);
            AddCharacter(0xe5, '\u03b5', c);
            AddCharacter(0xe6, '\u03b6', c);
            AddCharacter(0xe7, '\u03b7', c);
            AddCharacter(0xe8, '\u03b8', c);
            AddCharacter(0xe9, '\u03b9', c);
            AddCharacter(0xea, '\u03ba', c);
            AddCharacter(0xeb, '\u03bb', c);
            AddCharacter(0xec, '\u03bc', c);
            AddCharacter(0xed, '\u03bd', c);
            AddCharacter(0xee, '\u03be', c);
            AddCharacter(0xef, '\u03bf', c);
            AddCharacter(0xf0, '\u03c0', c);
            AddCharacter(0xf1, '\u03c1', c);
            AddCharacter(0xf2, '\u03c2', c);
            AddCharacter(0xf3, '\u03c3', c);
            AddCharacter(0xf4, '\u03c4', c);
            AddCharacter(0xf5, '\u03c5', c);
            AddCharacter(0xf6, '\u03c6', c);
            AddCharacter(0xf7, '\u03c7', c);
            AddCharacter(0xf8, '\u03c8', c);
            AddCharacter(0xf9, '\u03c9', c);
            // 0xfa and 0xfb map to U+03CA and U+03CB, still by the same +0x2d0 offset.
            AddCharacter(0xfa, '\u03ca', c);
            AddCharacter(0xfb, '\u03cb', c);
            AddCharacter(0xfc, '\u03cc', c);
            AddCharacter(0xfd, '\u03cd', c);
            // This is the last entry, 0xfe (U+03CE), and 0xff is never added. Four unicodeToByte
            // rows end up allocated: 0x00, 0x02, 0x03 and 0x20.
            AddCharacter(0xfe, '\u03ce', c);
        }
    }
}

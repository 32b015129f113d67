/*
 * Fills a single-byte converter with an Arabic repertoire: BuildTables runs inside the inherited
 * Load, and each AddCharacter call records one byte-to-char pair in both lookup directions. Bytes
 * 0x20–0x2f and 0x3a–0x7e keep their ASCII chars, 0x30–0x39 map to U+0660–U+0669, and the upper
 * half holds a sparse set of symbols and letters in the U+00xx and U+06xx ranges. Bytes never
 * passed to AddCharacter, such as 0x00–0x1f and 0x7f–0x9f, get no entry.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
    public sealed class CharacterSetLoaderArabic : CharacterSetLoaderSingleByte
    {
        /// <summary>
        /// Must only run from Load, because the tables AddCharacter writes into are created there;
        /// calling it earlier hits null arrays. A later call for the same byte or char overwrites
        /// the earlier entry, so the last one wins.
        /// </summary>
        protected internal override void BuildTables(CharacterConverter c)
        {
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
            // Digit bytes decode to U+0660–U+0669, not to ASCII digits, and no entry is made for
            // U+0030–U+0039, so those chars read 0 from the reverse row for high byte 0x00.
            AddCharacter(0x30, '\u0660', c);
            AddCharacter(0x31, '\u0661', c);
            AddCharacter(0x32, '\u0662', c);
            AddCharacter(0x33, '\u0663', c);
            AddCharacter(0x34, '\u0664', c);
            AddCharacter(0x35, '\u0665', c);
            AddCharacter(0x36, '\u0666', c);
            AddCharacter(0x37, '\u0667', c);
            AddCharacter(0x38, '\u0668', c);
            AddCharacter(0x39, '\u0669', c);
            // From here to 0x7e the char code equals the byte; for example, 0x41 gives 'A'
            // (U+0041), stored at unicodeToByte[0][0x41].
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
            // Above 0x7e the table is sparse: 0x7f–0x9f, 0xa1–0xa3, 0xa5–0xab and other bytes are
            // never added, so no char maps to them.
            AddCharacter(0xa0, '\u00a0', c);
            AddCharacter(0xa4, '\u00a4', c);
            // These symbols fall in the U+06xx block, so they land in unicodeToByte row 0x06. That
            // is the second row this loader allocates, after row 0x00.
            AddCharacter(0xac, '\u060c', c);
            AddCharacter(0xad, '\u00ad', c);
            AddCharacter(0xbb, '\u061b', c);
            AddCharacter(0xbf, '\u061f', c);
            // Letters run in step from here: byte 0xc1 + n maps to U+0621 + n up to 0xda. So 0xc8
            // gives U+0628, which is stored at unicodeToByte[0x06][0x28] = 0xc8.
            AddCharacter(0xc1, '\u0621', c);
            AddCharacter(0xc2, '\u0622', c);
            AddCharacter(0xc3, '\u0623', c);
            AddCharacter(0xc4, '\u0624', c);
            AddCharacter(0xc5, '\u0625', c);
            AddCharacter(0xc6, '\u0626', c);
            AddCharacter(0xc7, '\u0627', c);
            AddCharacter(0xc8, '\u0628', c);
            AddCharacter(0xc9, '\u0629', c);
            AddCharacter(0xca, '\u062a', c);
            AddCharacter(0xcb, '\u062b', c);
            AddCharacter(0xcc, '\u062c', c);
            AddCharacter(0xcd, '\u062d', c);
            AddCharacter(0xce, '\u062e', c);
            AddCharacter(0xcf, '\u062f', c);
            AddCharacter(0xd0, '\u0630', c);
            AddCharacter(0xd1, '\u0631', c);
            AddCharacter(0xd2, '\u0632', c);
            AddCharacter(0xd3, '\u0633', c);
            AddCharacter(0xd4, '\u0634', c);
            AddCharacter(0xd5, '\u0635', c);
            AddCharacter(0xd6, '\u0636', c);
            AddCharacter(0xd7, '\u0637', c);
            AddCharacter(0xd8, '\u0638', c);
            AddCharacter(0xd9, '\u0639', c);
            AddCharacter(0xda, '\u063a', c);
            // A second run restarts at 0xe0 with U+0640 and continues one-for-one to 0xf2 (0xe0 +
            // 0x12 gives U+0652), leaving 0xdb–0xdf and 0xf3–0xff without entries.
            AddCharacter(0xe0, '\u0640', c);
            AddCharacter(0xe1, '\u0641', c);
            AddCharacter(0xe2, '\u0642', c);
            AddCharacter(0xe3, '\u0643', c);
            AddCharacter(0xe4, '\u0644', c);
            AddCharacter(0xe5, '\u0645', c);
            AddCharacter(0xe6, '\u0646', c);
            AddCharacter(0xe7, '\u0647', c);
            AddCharacter(0xe8, '\u0648', c);
            AddCharacter(0xe9, '\u0649', c);
            AddCharacter(0xea, '\u064a', c);
            AddCharacter(0xeb, '\u064b', c);
            AddCharacter(0xec, '\u064c', c);
            AddCharacter(0xed, '\u064d', c);
            AddCharacter(0xee, '\u064e', c);
            AddCharacter(0xef, '\u064f', c);
            AddCharacter(0xf0, '\u0650', c);
            AddCharacter(0xf1, '\u0651', c);
            // This is the last entry. Only two unicodeToByte rows, 0x00 and 0x06, end up
            // allocated, while the other 254 rows stay null.
            AddCharacter(0xf2, '\u0652', c);
        }
    }
}

/*
 * Loads the printable ASCII range into a single-byte converter: BuildTables, called from the
 * inherited Load, maps each byte 0x20–0x7e to the char with the same code, 95 pairs in all, in
 * both directions. Nothing is added for control bytes 0x00–0x1f, for 0x7f or for any byte at or
 * above 0x80.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
    public sealed class CharacterSetLoaderDefaultRepertoire : CharacterSetLoaderSingleByte
    {
        // this table is only used to load the character converter.
        // in principle, this information is available also in the resources
        // but it is faster to do it using this table in code

        protected internal override void BuildTables(CharacterConverter c)
        {
            // The Greek loader repeats this exact block before its own upper-half entries, and the
            // Arabic loader does too, except for the digits.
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
            // ASCII digits stay ASCII here, unlike the Arabic loader, which sends bytes 0x30–0x39
            // to U+0660–U+0669.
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
            // Worked example: AddCharacter(0x41, 'A') gives index0 = (0x41 >> 8) & 0xff = 0 and
            // index1 = 0x41, so unicodeToByte[0][0x41] becomes 0x41.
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
            // The backslash and quote chars need escapes only in C# literals; the stored code is
            // still the byte value, 0x5c here.
            AddCharacter(0x5c, '\\', c);
            AddCharacter(0x5d, ']', c);
            AddCharacter(0x5e, '^', c);
            AddCharacter(0x5f, '_', c);
            AddCharacter(0x60, '`', c);
            // Lowercase letters 0x61–0x7a follow the same identity rule, and case is not folded,
            // so 'a' and 'A' are separate entries.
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
            // Every char here is below U+0100, so only unicodeToByte row 0 is allocated, and a
            // lookup for any higher char finds a null row.
            AddCharacter(0x7e, '~', c);
        }
    }
}

/*
 * Builds two-byte lookup tables for a double-byte converter. Load allocates fresh arrays and runs
 * the subclass BuildTables, whose AddCharacter calls fill both directions. It then hands the
 * arrays to CharacterConverterDoubleByte.SetTables, so the converter passed in must be that type
 * or the cast throws.
 */
using System;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
    public abstract class CharacterSetLoaderDoubleByte : CharacterSetLoader
    {
        private byte[][] unicodeToByte;
        /// <summary>
        /// Holds 0x60 rows of 0x60 chars, addressed by CharacterConverterDoubleByte.Index of each
        /// byte, which must fall in 0–0x5f or the write in AddByteToUnicode throws.
        /// </summary>
        private char[][] byteToUnicode;

        internal override void Load(CharacterConverter converter)
        {
            unicodeToByte = new byte[0x100][];
            byteToUnicode = new char[0x60][];
            int c;
            for (c = 0x00; c < 0x60; c++)
            {
                byteToUnicode[c] = new char[0x60];
            }

            BuildTables(converter);

            CharacterConverterDoubleByte cc = (CharacterConverterDoubleByte)converter;
            cc.SetTables(unicodeToByte, byteToUnicode);
        }

        protected internal void AddUnicodeToByte(byte b1, byte b2, char c)
        {
            byte[] b = null;
            int index0 = (c >> 8) & 0xff;
            // the subindexes go from 0 to 255
            // in case of double byte, we need 512 elements
            int index1 = (c & 0xff) * 2;
            // Example: U+4E2D gives index0 0x4e and index1 0x2d * 2 = 0x5a, so b1 goes to slot
            // 0x5a and b2 to slot 0x5b of row 0x4e.
            b = unicodeToByte[index0];
            if (b == null)
            {
                b = new byte[0x200];
                unicodeToByte[index0] = b;
            }
            b[index1] = b1;
            b[index1 + 1] = b2;
        }

        protected internal void AddByteToUnicode(byte b1, byte b2, char c)
        {
            int index0 = CharacterConverterDoubleByte.Index(b1);
            int index1 = CharacterConverterDoubleByte.Index(b2);
            byteToUnicode[index0][index1] = c;

        }

        protected internal void AddCharacter(byte b1, byte b2, char c, CharacterConverter converter)
        {
            CharacterConverterBasics.AddUnicodeConverterEntry(c, converter);
            AddUnicodeToByte(b1, b2, c);
            AddByteToUnicode(b1, b2, c);
        }
    }
}

/*
 * Shared table builder for single-byte sets: Load creates empty tables, lets BuildTables add pairs
 * through AddCharacter, then passes both tables to CharacterConverterSingleByte.SetTables, so the
 * converter must be that type.
 */
using System;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
    public abstract class CharacterSetLoaderSingleByte : CharacterSetLoader
    {
        private byte[][] unicodeToByte;
        private char[] byteToUnicode;

        internal override void Load(CharacterConverter converter)
        {
            // Load creates fresh arrays each time, so nothing from an earlier load is carried over
            // in these fields. AddCharacter called before the first Load hits null fields.
            unicodeToByte = new byte[0x100][];
            byteToUnicode = new char[0x100];

            BuildTables(converter);

            CharacterConverterSingleByte cc = (CharacterConverterSingleByte)converter;
            cc.SetTables(unicodeToByte, byteToUnicode);
        }

        private void AddUnicodeToByte(byte b, char c)
        {
            byte[] table;
            // Rows are made on demand: U+0628 picks row 0x06, slot 0x28. A char whose row was
            // never made finds a null row in unicodeToByte.
            int index0 = (c >> 8) & 0xff;
            int index1 = c & 0xff;
            table = unicodeToByte[index0];
            if (table == null)
            {
                table = new byte[0x100];
                unicodeToByte[index0] = table;
            }
            table[index1] = b;
        }

        private void AddByteToUnicode(byte b, char c)
        {
            byteToUnicode[CharacterConverterSingleByte.Index(b)] = c;
        }

        protected internal void AddCharacter(byte b, char c, CharacterConverter converter)
        {
            CharacterConverterBasics.AddUnicodeConverterEntry(c, converter);
            AddUnicodeToByte(b, c);
            AddByteToUnicode(b, c);
        }
    }
}

/*
 * Fills a CharacterConverter with the Thai single-byte table when BuildTables is called with it.
 * As with the Latin loaders, 0x20 to 0x7E map to their own codes. The upper half is shifted into
 * the U+0E00 block and has gaps. Bytes 0xDB to 0xDE and 0xFC to 0xFF get no AddCharacter call, so
 * the upper half contributes 88 of its 96 codes. Nothing is stored on the instance, and the
 * converter passed in receives every pair.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
	/// <summary>
	///   Information concerning the <i>Thai</i> alphabet.
	/// </summary>
	/// <remarks>
	///   This information is not part of the resources,
	///   because Sun's JDK 1.5 (also previous versions) does not
	///   support this information for encoding.
	/// </remarks>
	public sealed class CharacterSetLoaderThai : CharacterSetLoaderSingleByte
	{
		#region data

		/// <summary>
		///   Adds the <i>Thai</i> characters to the character table.
		/// </summary>
		/// <param name="c">character table or set</param>
		protected internal override void BuildTables(CharacterConverter c)
		{
			// Adds ISO 2022 IR 6 characters to the instance.

			AddCharacter(0x20, ' ', c);
			// The printable run pairs every byte with the same code, for example 0x30 with '0'. It
			// runs without gaps to 0x7E.
			AddCharacter(0x21, '!', c);
			AddCharacter(0x22, '"', c);
			AddCharacter(0x23, '#', c);
			AddCharacter(0x24, '$', c);
			AddCharacter(0x25, '%', c);
			AddCharacter(0x26, '&', c);
			AddCharacter(0x27, '\'', c);
			AddCharacter(0x28, '(', c);
			AddCharacter(0x29, ')', c);
			AddCharacter(0x2A, '*', c);
			AddCharacter(0x2B, '+', c);
			AddCharacter(0x2C, ',', c);
			AddCharacter(0x2D, '-', c);
			AddCharacter(0x2E, '.', c);
			AddCharacter(0x2F, '/', c);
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
			AddCharacter(0x3A, ':', c);
			AddCharacter(0x3B, ';', c);
			AddCharacter(0x3C, '<', c);
			AddCharacter(0x3D, '=', c);
			AddCharacter(0x3E, '>', c);
			AddCharacter(0x3F, '?', c);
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
			AddCharacter(0x4A, 'J', c);
			AddCharacter(0x4B, 'K', c);
			AddCharacter(0x4C, 'L', c);
			AddCharacter(0x4D, 'M', c);
			AddCharacter(0x4E, 'N', c);
			AddCharacter(0x4F, 'O', c);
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
			AddCharacter(0x5A, 'Z', c);
			AddCharacter(0x5B, '[', c);
			// The backslash appears escaped in source but is still the character for 0x5C.
			AddCharacter(0x5C, '\\', c);
			AddCharacter(0x5D, ']', c);
			AddCharacter(0x5E, '^', c);
			AddCharacter(0x5F, '_', c);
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
			AddCharacter(0x6A, 'j', c);
			AddCharacter(0x6B, 'k', c);
			AddCharacter(0x6C, 'l', c);
			AddCharacter(0x6D, 'm', c);
			AddCharacter(0x6E, 'n', c);
			AddCharacter(0x6F, 'o', c);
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
			AddCharacter(0x7A, 'z', c);
			AddCharacter(0x7B, '{', c);
			AddCharacter(0x7C, '|', c);
			AddCharacter(0x7D, '}', c);
			// After 0x7E no calls are made until 0xA0, so 0x7F through 0x9F have no pair here.
			AddCharacter(0x7E, '~', c);

			// Adds ISO 2022 IR 166 characters to the instance.

			AddCharacter(0xA0, '\u00A0', c);
			// From 0xA1 on, each character is U+0E00 plus (byte minus 0xA0). For example, 0xA1
			// gives U+0E01 and 0xC0 gives U+0E20. 0xA0 above is the only upper byte that keeps a
			// U+00xx code point.
			AddCharacter(0xA1, '\u0E01', c);
			AddCharacter(0xA2, '\u0E02', c);
			AddCharacter(0xA3, '\u0E03', c);
			AddCharacter(0xA4, '\u0E04', c);
			AddCharacter(0xA5, '\u0E05', c);
			AddCharacter(0xA6, '\u0E06', c);
			AddCharacter(0xA7, '\u0E07', c);
			AddCharacter(0xA8, '\u0E08', c);
			AddCharacter(0xA9, '\u0E09', c);
			AddCharacter(0xAA, '\u0E0A', c);
			AddCharacter(0xAB, '\u0E0B', c);
			AddCharacter(0xAC, '\u0E0C', c);
			AddCharacter(0xAD, '\u0E0D', c);
			AddCharacter(0xAE, '\u0E0E', c);
			AddCharacter(0xAF, '\u0E0F', c);
			AddCharacter(0xB0, '\u0E10', c);
			AddCharacter(0xB1, '\u0E11', c);
			AddCharacter(0xB2, '\u0E12', c);
			AddCharacter(0xB3, '\u0E13', c);
			AddCharacter(0xB4, '\u0E14', c);
			AddCharacter(0xB5, '\u0E15', c);
			AddCharacter(0xB6, '\u0E16', c);
			AddCharacter(0xB7, '\u0E17', c);
			AddCharacter(0xB8, '\u0E18', c);
			AddCharacter(0xB9, '\u0E19', c);
			AddCharacter(0xBA, '\u0E1A', c);
			AddCharacter(0xBB, '\u0E1B', c);
			AddCharacter(0xBC, '\u0E1C', c);
			AddCharacter(0xBD, '\u0E1D', c);
			AddCharacter(0xBE, '\u0E1E', c);
			AddCharacter(0xBF, '\u0E1F', c);
			AddCharacter(0xC0, '\u0E20', c);
			AddCharacter(0xC1, '\u0E21', c);
			AddCharacter(0xC2, '\u0E22', c);
			AddCharacter(0xC3, '\u0E23', c);
			AddCharacter(0xC4, '\u0E24', c);
			AddCharacter(0xC5, '\u0E25', c);
			AddCharacter(0xC6, '\u0E26', c);
			AddCharacter(0xC7, '\u0E27', c);
			AddCharacter(0xC8, '\u0E28', c);
			AddCharacter(0xC9, '\u0E29', c);
			AddCharacter(0xCA, '\u0E2A', c);
			AddCharacter(0xCB, '\u0E2B', c);
			AddCharacter(0xCC, '\u0E2C', c);
			AddCharacter(0xCD, '\u0E2D', c);
			AddCharacter(0xCE, '\u0E2E', c);
			AddCharacter(0xCF, '\u0E2F', c);
			AddCharacter(0xD0, '\u0E30', c);
			AddCharacter(0xD1, '\u0E31', c);
			AddCharacter(0xD2, '\u0E32', c);
			AddCharacter(0xD3, '\u0E33', c);
			AddCharacter(0xD4, '\u0E34', c);
			AddCharacter(0xD5, '\u0E35', c);
			AddCharacter(0xD6, '\u0E36', c);
			AddCharacter(0xD7, '\u0E37', c);
			AddCharacter(0xD8, '\u0E38', c);
			AddCharacter(0xD9, '\u0E39', c);
			// 0xDA with U+0E3A ends the first contiguous block of 58 entries, 0xA1 to 0xDA. No
			// calls are made for 0xDB, 0xDC, 0xDD or 0xDE.
			AddCharacter(0xDA, '\u0E3A', c);
			// 0xDF stands alone after the gap, and the offset rule still holds: 0xDF minus 0xA0 is
			// 0x3F, giving U+0E3F.
			AddCharacter(0xDF, '\u0E3F', c);
			// The second block runs unbroken from 0xE0 (U+0E40) to 0xFB (U+0E5B), 28 entries, all
			// using the same offset.
			AddCharacter(0xE0, '\u0E40', c);
			AddCharacter(0xE1, '\u0E41', c);
			AddCharacter(0xE2, '\u0E42', c);
			AddCharacter(0xE3, '\u0E43', c);
			AddCharacter(0xE4, '\u0E44', c);
			AddCharacter(0xE5, '\u0E45', c);
			AddCharacter(0xE6, '\u0E46', c);
			AddCharacter(0xE7, '\u0E47', c);
			AddCharacter(0xE8, '\u0E48', c);
			AddCharacter(0xE9, '\u0E49', c);
			AddCharacter(0xEA, '\u0E4A', c);
			AddCharacter(0xEB, '\u0E4B', c);
			AddCharacter(0xEC, '\u0E4C', c);
			AddCharacter(0xED, '\u0E4D', c);
			AddCharacter(0xEE, '\u0E4E', c);
			AddCharacter(0xEF, '\u0E4F', c);
			AddCharacter(0xF0, '\u0E50', c);
			AddCharacter(0xF1, '\u0E51', c);
			AddCharacter(0xF2, '\u0E52', c);
			AddCharacter(0xF3, '\u0E53', c);
			AddCharacter(0xF4, '\u0E54', c);
			AddCharacter(0xF5, '\u0E55', c);
			AddCharacter(0xF6, '\u0E56', c);
			AddCharacter(0xF7, '\u0E57', c);
			AddCharacter(0xF8, '\u0E58', c);
			AddCharacter(0xF9, '\u0E59', c);
			AddCharacter(0xFA, '\u0E5A', c);
			// 0xFB is the last byte mapped. 0xFC through 0xFF get no AddCharacter call.
			AddCharacter(0xFB, '\u0E5B', c);
		}

		#endregion
	}
}

/*
 * Fills a CharacterConverter with the byte-to-character pairs of ISO 8859-4 when BuildTables is
 * called with it. BuildTables makes one inherited AddCharacter call per code, in two runs: the
 * printable range 0x20 to 0x7E, then the upper range 0xA0 to 0xFF. No call is made for 0x00 to
 * 0x1F, 0x7F or 0x80 to 0x9F, so this class gives those bytes no entry. The class keeps no state
 * of its own, and every pair goes into the converter passed in as c.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
	/// <summary>
	///   Information concerning the <i>Latin alphabet no. 4</i> (ISO 8859-4),
	///   used for northern European languages.
	/// </summary>
	/// <remarks>
	///   This information is not part of the resources,
	///   because Sun's JDK 1.5 (also previous versions) does not
	///   support this information for encoding.
	/// </remarks>
	public sealed class CharacterSetLoaderLatinAlphabetNo4 : CharacterSetLoaderSingleByte
	{
		#region data

		/// <summary>
		///   Adds the <i>Latin</i> characters to the character table.
		/// </summary>
		/// <param name="c">character table or set</param>
		protected internal override void BuildTables(CharacterConverter c)
		{
			// Adds ISO 2022 IR 6 characters to the instance.

			AddCharacter(0x20, ' ', c);
			// In this run each byte is paired with the character of the same code, such as 0x41
			// with 'A' further down. The run continues from the space at 0x20 just above, with no
			// gaps through 0x7E.
			AddCharacter(0x21, '!', c);
			AddCharacter(0x22, '"', c);
			AddCharacter(0x23, '#', c);
			AddCharacter(0x24, '$', c);
			AddCharacter(0x25, '%', c);
			AddCharacter(0x26, '&', c);
			// The quote and, further down, the backslash are written as escapes in C# source. The
			// byte stored is still the plain code, 0x27 here and 0x5C for the backslash.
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
			// The '\\' literal is the single backslash character, so byte 0x5C maps to U+005C like
			// the rest of this run.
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
			// This is the last call of the first run. No calls are made for 0x7F or for 0x80
			// through 0x9F before the upper run starts at 0xA0.
			AddCharacter(0x7E, '~', c);

			// Adds ISO 2022 IR 110 characters to the instance.

			AddCharacter(0xA0, '\u00A0', c);
			// From here the character is often not the byte's own code point. For example, 0xA1 is
			// paired with U+0104, while 0xA4 keeps U+00A4. To change what a byte is paired with,
			// edit only the second argument and leave the byte code in place.
			AddCharacter(0xA1, '\u0104', c);
			AddCharacter(0xA2, '\u0138', c);
			AddCharacter(0xA3, '\u0156', c);
			AddCharacter(0xA4, '\u00A4', c);
			AddCharacter(0xA5, '\u0128', c);
			AddCharacter(0xA6, '\u013B', c);
			AddCharacter(0xA7, '\u00A7', c);
			AddCharacter(0xA8, '\u00A8', c);
			AddCharacter(0xA9, '\u0160', c);
			AddCharacter(0xAA, '\u0112', c);
			AddCharacter(0xAB, '\u0122', c);
			AddCharacter(0xAC, '\u0166', c);
			AddCharacter(0xAD, '\u00AD', c);
			AddCharacter(0xAE, '\u017D', c);
			AddCharacter(0xAF, '\u00AF', c);
			AddCharacter(0xB0, '\u00B0', c);
			AddCharacter(0xB1, '\u0105', c);
			// Three bytes in this run are paired with characters from the U+02xx block rather than
			// U+00xx or U+01xx: 0xB2 here, 0xB7 and 0xFF.
			AddCharacter(0xB2, '\u02DB', c);
			AddCharacter(0xB3, '\u0157', c);
			AddCharacter(0xB4, '\u00B4', c);
			AddCharacter(0xB5, '\u0129', c);
			AddCharacter(0xB6, '\u013C', c);
			AddCharacter(0xB7, '\u02C7', c);
			AddCharacter(0xB8, '\u00B8', c);
			AddCharacter(0xB9, '\u0161', c);
			AddCharacter(0xBA, '\u0113', c);
			AddCharacter(0xBB, '\u0123', c);
			AddCharacter(0xBC, '\u0167', c);
			AddCharacter(0xBD, '\u014A', c);
			AddCharacter(0xBE, '\u017E', c);
			AddCharacter(0xBF, '\u014B', c);
			// For most pairs, the capitals 0xC0 to 0xDE mirror the small letters 0xE0 to 0xFE at
			// an offset of 0x20. For example, 0xC0 goes to U+0100 and 0xE0 to U+0101, and 0xC8
			// goes to U+010C and 0xE8 to U+010D.
			AddCharacter(0xC0, '\u0100', c);
			AddCharacter(0xC1, '\u00C1', c);
			AddCharacter(0xC2, '\u00C2', c);
			AddCharacter(0xC3, '\u00C3', c);
			AddCharacter(0xC4, '\u00C4', c);
			AddCharacter(0xC5, '\u00C5', c);
			AddCharacter(0xC6, '\u00C6', c);
			AddCharacter(0xC7, '\u012E', c);
			AddCharacter(0xC8, '\u010C', c);
			AddCharacter(0xC9, '\u00C9', c);
			AddCharacter(0xCA, '\u0118', c);
			AddCharacter(0xCB, '\u00CB', c);
			AddCharacter(0xCC, '\u0116', c);
			AddCharacter(0xCD, '\u00CD', c);
			AddCharacter(0xCE, '\u00CE', c);
			AddCharacter(0xCF, '\u012A', c);
			AddCharacter(0xD0, '\u0110', c);
			AddCharacter(0xD1, '\u0145', c);
			AddCharacter(0xD2, '\u014C', c);
			AddCharacter(0xD3, '\u0136', c);
			AddCharacter(0xD4, '\u00D4', c);
			AddCharacter(0xD5, '\u00D5', c);
			AddCharacter(0xD6, '\u00D6', c);
			AddCharacter(0xD7, '\u00D7', c);
			AddCharacter(0xD8, '\u00D8', c);
			AddCharacter(0xD9, '\u0172', c);
			AddCharacter(0xDA, '\u00DA', c);
			AddCharacter(0xDB, '\u00DB', c);
			AddCharacter(0xDC, '\u00DC', c);
			AddCharacter(0xDD, '\u0168', c);
			AddCharacter(0xDE, '\u016A', c);
			// 0xDF keeps U+00DF, but its partner 0xFF does not follow the mirror rule, so the
			// small-letter half cannot be derived from the capitals for this slot.
			AddCharacter(0xDF, '\u00DF', c);
			AddCharacter(0xE0, '\u0101', c);
			AddCharacter(0xE1, '\u00E1', c);
			AddCharacter(0xE2, '\u00E2', c);
			AddCharacter(0xE3, '\u00E3', c);
			AddCharacter(0xE4, '\u00E4', c);
			AddCharacter(0xE5, '\u00E5', c);
			AddCharacter(0xE6, '\u00E6', c);
			AddCharacter(0xE7, '\u012F', c);
			AddCharacter(0xE8, '\u010D', c);
			AddCharacter(0xE9, '\u00E9', c);
			AddCharacter(0xEA, '\u0119', c);
			AddCharacter(0xEB, '\u00EB', c);
			AddCharacter(0xEC, '\u0117', c);
			AddCharacter(0xED, '\u00ED', c);
			AddCharacter(0xEE, '\u00EE', c);
			AddCharacter(0xEF, '\u012B', c);
			AddCharacter(0xF0, '\u0111', c);
			AddCharacter(0xF1, '\u0146', c);
			AddCharacter(0xF2, '\u014D', c);
			AddCharacter(0xF3, '\u0137', c);
			AddCharacter(0xF4, '\u00F4', c);
			AddCharacter(0xF5, '\u00F5', c);
			AddCharacter(0xF6, '\u00F6', c);
			AddCharacter(0xF7, '\u00F7', c);
			AddCharacter(0xF8, '\u00F8', c);
			AddCharacter(0xF9, '\u0173', c);
			AddCharacter(0xFA, '\u00FA', c);
			AddCharacter(0xFB, '\u00FB', c);
			AddCharacter(0xFC, '\u00FC', c);
			AddCharacter(0xFD, '\u0169', c);
			AddCharacter(0xFE, '\u016B', c);
			// This closes the upper run. Every code from 0xA0 to 0xFF, 96 in all, gets exactly one
			// call.
			AddCharacter(0xFF, '\u02D9', c);
		}

		#endregion
	}
}

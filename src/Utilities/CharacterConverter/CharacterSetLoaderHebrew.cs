/*
 * Supplies the byte-to-character pairs for a single-byte Hebrew set by overriding BuildTables and
 * passing each pair, with the converter it was given, to AddCharacter. The table has three ranges.
 * Bytes 0x20 to 0x7E pair with the identical ASCII characters. Bytes 0xA0 to 0xBE pair mostly with
 * the Latin-1 character of the same value. Bytes 0xDF to 0xFA hold a line mark and the Hebrew
 * letters. Byte values with no call, such as those below 0x20, 0x7F to 0x9F, 0xA1, 0xBF to 0xDE
 * and 0xFB upward, get no pair from this class.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
	/// <summary>
	/// This class Contain Map for  Hebrew
	/// </summary>
	public sealed class CharacterSetLoaderHebrew:CharacterSetLoaderSingleByte
	{
		/// <summary>
		/// Makes one AddCharacter call per byte value, in ascending order with no byte value
		/// repeated. Any pair added or changed here must go through the same call with the same
		/// converter c.
		/// </summary>
		internal protected override void BuildTables(CharacterConverter c)
		{
			// Bytes 0x20 through 0x7E pair with the character of equal value, so 0x41 gives 'A'.
			// Control bytes and 0x7F are not listed.
			AddCharacter(0x0020, ' ', c);
			AddCharacter(0x0021, '!', c);
			AddCharacter(0x0022, '\"', c);
			AddCharacter(0x0023, '#', c);
			AddCharacter(0x0024, '$', c);
			AddCharacter(0x0025, '%', c);
			AddCharacter(0x0026, '&', c);
			AddCharacter(0x0027, '\'', c);
			AddCharacter(0x0028, '(', c);
			AddCharacter(0x0029, ')', c);
			AddCharacter(0x002A, '*', c);
			AddCharacter(0x002B, '+', c);
			AddCharacter(0x002C, ',', c);
			AddCharacter(0x002D, '-', c);
			AddCharacter(0x002E, '.', c);
			AddCharacter(0x002F, '/', c);
			AddCharacter(0x0030, '0', c);
			AddCharacter(0x0031, '1', c);
			AddCharacter(0x0032, '2', c);
			AddCharacter(0x0033, '3', c);
			AddCharacter(0x0034, '4', c);
			AddCharacter(0x0035, '5', c);
			AddCharacter(0x0036, '6', c);
			AddCharacter(0x0037, '7', c);
			AddCharacter(0x0038, '8', c);
			AddCharacter(0x0039, '9', c);
			AddCharacter(0x003A, ':', c);
			AddCharacter(0x003B, ';', c);
			AddCharacter(0x003C, '<', c);
			AddCharacter(0x003D, '=', c);
			AddCharacter(0x003E, '>', c);
			AddCharacter(0x003F, '?', c);
			AddCharacter(0x0040, '@', c);
			AddCharacter(0x0041, 'A', c);
			AddCharacter(0x0042, 'B', c);
			AddCharacter(0x0043, 'C', c);
			AddCharacter(0x0044, 'D', c);
			AddCharacter(0x0045, 'E', c);
			AddCharacter(0x0046, 'F', c);
			AddCharacter(0x0047, 'G', c);
			AddCharacter(0x0048, 'H', c);
			AddCharacter(0x0049, 'I', c);
			AddCharacter(0x004A, 'J', c);
			AddCharacter(0x004B, 'K', c);
			AddCharacter(0x004C, 'L', c);
			AddCharacter(0x004D, 'M', c);
			AddCharacter(0x004E, 'N', c);
			AddCharacter(0x004F, 'O', c);
			AddCharacter(0x0050, 'P', c);
			AddCharacter(0x0051, 'Q', c);
			AddCharacter(0x0052, 'R', c);
			AddCharacter(0x0053, 'S', c);
			AddCharacter(0x0054, 'T', c);
			AddCharacter(0x0055, 'U', c);
			AddCharacter(0x0056, 'V', c);
			AddCharacter(0x0057, 'W', c);
			AddCharacter(0x0058, 'X', c);
			AddCharacter(0x0059, 'Y', c);
			AddCharacter(0x005A, 'Z', c);
			AddCharacter(0x005B, '[', c);
			AddCharacter(0x005C, '\\', c);
			AddCharacter(0x005D, ']', c);
			AddCharacter(0x005E, '^', c);
			AddCharacter(0x005F, '_', c);
			AddCharacter(0x0060, '`', c);
			AddCharacter(0x0061, 'a', c);
			AddCharacter(0x0062, 'b', c);
			AddCharacter(0x0063, 'c', c);
			AddCharacter(0x0064, 'd', c);
			AddCharacter(0x0065, 'e', c);
			AddCharacter(0x0066, 'f', c);
			AddCharacter(0x0067, 'g', c);
			AddCharacter(0x0068, 'h', c);
			AddCharacter(0x0069, 'i', c);
			AddCharacter(0x006A, 'j', c);
			AddCharacter(0x006B, 'k', c);
			AddCharacter(0x006C, 'l', c);
			AddCharacter(0x006D, 'm', c);
			AddCharacter(0x006E, 'n', c);
			AddCharacter(0x006F, 'o', c);
			AddCharacter(0x0070, 'p', c);
			AddCharacter(0x0071, 'q', c);
			AddCharacter(0x0072, 'r', c);
			AddCharacter(0x0073, 's', c);
			AddCharacter(0x0074, 't', c);
			AddCharacter(0x0075, 'u', c);
			AddCharacter(0x0076, 'v', c);
			AddCharacter(0x0077, 'w', c);
			AddCharacter(0x0078, 'x', c);
			AddCharacter(0x0079, 'y', c);
			AddCharacter(0x007A, 'z', c);
			AddCharacter(0x007B, '{', c);
			AddCharacter(0x007C, '|', c);
			AddCharacter(0x007D, '}', c);
			AddCharacter(0x007E, '~', c);
			// The upper block starts at 0xA0 with the no-break space and skips 0xA1. Most entries
			// from here to 0xBE keep the byte's own Latin-1 value, for example 0xA3 to '£'.
			AddCharacter(0x00A0, '\u00a0', c);
			AddCharacter(0x00A2, '¢', c);
			AddCharacter(0x00A3, '£', c);
			AddCharacter(0x00A4, '¤', c);
			AddCharacter(0x00A5, '¥', c);
			AddCharacter(0x00A6, '¦', c);
			AddCharacter(0x00A7, '§', c);
			AddCharacter(0x00A8, '¨', c);
			AddCharacter(0x00A9, '©', c);
			// Unlike Latin-1, 0xAA pairs with the multiplication sign '×' rather than the
			// character of value 0xAA.
			AddCharacter(0x00AA, '×', c);
			AddCharacter(0x00AB, '«', c);
			AddCharacter(0x00AC, '¬', c);
			AddCharacter(0x00AD, '\u00ad', c);
			AddCharacter(0x00AE, '®', c);
			// 0xAF pairs with the overline '‾', not the Latin-1 macron of the same value.
			AddCharacter(0x00AF, '‾', c);
			AddCharacter(0x00B0, '°', c);
			AddCharacter(0x00B1, '±', c);
			AddCharacter(0x00B2, '²', c);
			AddCharacter(0x00B3, '³', c);
			AddCharacter(0x00B4, '´', c);
			AddCharacter(0x00B5, 'µ', c);
			AddCharacter(0x00B6, '¶', c);
			AddCharacter(0x00B7, '·', c);
			AddCharacter(0x00B8, '¸', c);
			AddCharacter(0x00B9, '¹', c);
			// 0xBA pairs with the division sign '÷' rather than the character of value 0xBA. The
			// run then stops at 0xBE, leaving 0xBF to 0xDE unpaired.
			AddCharacter(0x00BA, '÷', c);
			AddCharacter(0x00BB, '»', c);
			AddCharacter(0x00BC, '¼', c);
			AddCharacter(0x00BD, '½', c);
			AddCharacter(0x00BE, '¾', c);
			// 0xDF is the only entry between 0xBF and 0xDF. It pairs with the double low line '‗'.
			AddCharacter(0x00DF, '‗', c);
			// The 27 bytes 0xE0 to 0xFA hold the Hebrew letters in alphabetical order, so 0xE0
			// gives 'א' and 0xE1 gives 'ב'.
			AddCharacter(0x00E0, 'א', c);
			AddCharacter(0x00E1, 'ב', c);
			AddCharacter(0x00E2, 'ג', c);
			AddCharacter(0x00E3, 'ד', c);
			AddCharacter(0x00E4, 'ה', c);
			AddCharacter(0x00E5, 'ו', c);
			AddCharacter(0x00E6, 'ז', c);
			AddCharacter(0x00E7, 'ח', c);
			AddCharacter(0x00E8, 'ט', c);
			AddCharacter(0x00E9, 'י', c);
			// Final letter forms sit just before their base letter. Here 0xEA is final 'ך' and
			// 0xEB is 'כ'. Likewise 0xED and 0xEE, 0xEF and 0xF0, 0xF3 and 0xF4, and 0xF5 and
			// 0xF6.
			AddCharacter(0x00EA, 'ך', c);
			AddCharacter(0x00EB, 'כ', c);
			AddCharacter(0x00EC, 'ל', c);
			AddCharacter(0x00ED, 'ם', c);
			AddCharacter(0x00EE, 'מ', c);
			AddCharacter(0x00EF, 'ן', c);
			AddCharacter(0x00F0, 'נ', c);
			AddCharacter(0x00F1, 'ס', c);
			AddCharacter(0x00F2, 'ע', c);
			AddCharacter(0x00F3, 'ף', c);
			AddCharacter(0x00F4, 'פ', c);
			AddCharacter(0x00F5, 'ץ', c);
			AddCharacter(0x00F6, 'צ', c);
			AddCharacter(0x00F7, 'ק', c);
			AddCharacter(0x00F8, 'ר', c);
			AddCharacter(0x00F9, 'ש', c);
			// 0xFA ('ת') is the last pair. Bytes 0xFB through 0xFF get no entry.
			AddCharacter(0x00FA, 'ת', c);
		}
	}
}

/*
 * Supplies the byte-to-character pairs for a single-byte set by overriding BuildTables and passing
 * each pair, with the converter it was given, to AddCharacter. Bytes 0x20 to 0x7E follow ASCII
 * except for two positions that pair with other symbols. Bytes 0xA1 to 0xDF pair with halfwidth
 * Japanese punctuation and katakana. Bytes below 0x20, 0x7F to 0xA0 and 0xE0 upward get no call
 * here.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
	/// <summary>
	/// This class Contain Map for  ISO_IR 13  Character Set name
	/// </summary>
	public sealed class CharacterSetLoaderJapaneseJISX0201:CharacterSetLoaderSingleByte
	{
		/// <summary>
		/// Calls AddCharacter once per byte value, in ascending order with no byte value repeated.
		/// Any new or changed pair must use the same call and the same converter c.
		/// </summary>
		internal protected override void BuildTables(CharacterConverter c)
		{
			// From 0x20 to 0x7E each byte pairs with the character of equal value, for example
			// 0x41 to 'A'. The exceptions are at 0x5C and 0x7E.
			AddCharacter(0x0020,' ',c);
			AddCharacter(0x0021,'!',c);
			AddCharacter(0x0022,'\"',c);
			AddCharacter(0x0023,'#',c);
			AddCharacter(0x0024,'$',c);
			AddCharacter(0x0025,'%',c);
			AddCharacter(0x0026,'&',c);
			AddCharacter(0x0027,'\'',c);
			AddCharacter(0x0028,'(',c);
			AddCharacter(0x0029,')',c);
			AddCharacter(0x002A,'*',c);
			AddCharacter(0x002B,'+',c);
			AddCharacter(0x002C,',',c);
			AddCharacter(0x002D,'-',c);
			AddCharacter(0x002E,'.',c);
			AddCharacter(0x002F,'/',c);
			AddCharacter(0x0030,'0',c);
			AddCharacter(0x0031,'1',c);
			AddCharacter(0x0032,'2',c);
			AddCharacter(0x0033,'3',c);
			AddCharacter(0x0034,'4',c);
			AddCharacter(0x0035,'5',c);
			AddCharacter(0x0036,'6',c);
			AddCharacter(0x0037,'7',c);
			AddCharacter(0x0038,'8',c);
			AddCharacter(0x0039,'9',c);
			AddCharacter(0x003A,':',c);
			AddCharacter(0x003B,';',c);
			AddCharacter(0x003C,'<',c);
			AddCharacter(0x003D,'=',c);
			AddCharacter(0x003E,'>',c);
			AddCharacter(0x003F,'?',c);
			AddCharacter(0x0040,'@',c);
			AddCharacter(0x0041,'A',c);
			AddCharacter(0x0042,'B',c);
			AddCharacter(0x0043,'C',c);
			AddCharacter(0x0044,'D',c);
			AddCharacter(0x0045,'E',c);
			AddCharacter(0x0046,'F',c);
			AddCharacter(0x0047,'G',c);
			AddCharacter(0x0048,'H',c);
			AddCharacter(0x0049,'I',c);
			AddCharacter(0x004A,'J',c);
			AddCharacter(0x004B,'K',c);
			AddCharacter(0x004C,'L',c);
			AddCharacter(0x004D,'M',c);
			AddCharacter(0x004E,'N',c);
			AddCharacter(0x004F,'O',c);
			AddCharacter(0x0050,'P',c);
			AddCharacter(0x0051,'Q',c);
			AddCharacter(0x0052,'R',c);
			AddCharacter(0x0053,'S',c);
			AddCharacter(0x0054,'T',c);
			AddCharacter(0x0055,'U',c);
			AddCharacter(0x0056,'V',c);
			AddCharacter(0x0057,'W',c);
			AddCharacter(0x0058,'X',c);
			AddCharacter(0x0059,'Y',c);
			AddCharacter(0x005A,'Z',c);
			AddCharacter(0x005B,'[',c);
			// 0x5C pairs with the yen sign '¥', not the backslash, so a backslash has no byte in
			// this table.
			AddCharacter(0x005C,'¥',c);
			AddCharacter(0x005D,']',c);
			AddCharacter(0x005E,'^',c);
			AddCharacter(0x005F,'_',c);
			AddCharacter(0x0060,'`',c);
			AddCharacter(0x0061,'a',c);
			AddCharacter(0x0062,'b',c);
			AddCharacter(0x0063,'c',c);
			AddCharacter(0x0064,'d',c);
			AddCharacter(0x0065,'e',c);
			AddCharacter(0x0066,'f',c);
			AddCharacter(0x0067,'g',c);
			AddCharacter(0x0068,'h',c);
			AddCharacter(0x0069,'i',c);
			AddCharacter(0x006A,'j',c);
			AddCharacter(0x006B,'k',c);
			AddCharacter(0x006C,'l',c);
			AddCharacter(0x006D,'m',c);
			AddCharacter(0x006E,'n',c);
			AddCharacter(0x006F,'o',c);
			AddCharacter(0x0070,'p',c);
			AddCharacter(0x0071,'q',c);
			AddCharacter(0x0072,'r',c);
			AddCharacter(0x0073,'s',c);
			AddCharacter(0x0074,'t',c);
			AddCharacter(0x0075,'u',c);
			AddCharacter(0x0076,'v',c);
			AddCharacter(0x0077,'w',c);
			AddCharacter(0x0078,'x',c);
			AddCharacter(0x0079,'y',c);
			AddCharacter(0x007A,'z',c);
			AddCharacter(0x007B,'{',c);
			AddCharacter(0x007C,'|',c);
			AddCharacter(0x007D,'}',c);
			// 0x7E pairs with the overline '‾' instead of the tilde, so '~' also has no byte here.
			AddCharacter(0x007E,'‾',c);
			// The upper run begins at 0xA1; 0xA0 is not listed. 0xA1 through 0xA5 hold halfwidth
			// punctuation, such as 0xA1 to '｡' and 0xA2 to '｢'.
			AddCharacter(0x00A1,'｡',c);
			AddCharacter(0x00A2,'｢',c);
			AddCharacter(0x00A3,'｣',c);
			AddCharacter(0x00A4,'､',c);
			AddCharacter(0x00A5,'･',c);
			// From 0xA6 the entries are halfwidth katakana: 'ｦ', then the small vowels and 'ｯ' at
			// 0xA7 to 0xAF, and the prolonged sound mark 'ｰ' at 0xB0.
			AddCharacter(0x00A6,'ｦ',c);
			AddCharacter(0x00A7,'ｧ',c);
			AddCharacter(0x00A8,'ｨ',c);
			AddCharacter(0x00A9,'ｩ',c);
			AddCharacter(0x00AA,'ｪ',c);
			AddCharacter(0x00AB,'ｫ',c);
			AddCharacter(0x00AC,'ｬ',c);
			AddCharacter(0x00AD,'ｭ',c);
			AddCharacter(0x00AE,'ｮ',c);
			AddCharacter(0x00AF,'ｯ',c);
			AddCharacter(0x00B0,'ｰ',c);
			// 0xB1 to 0xDD follow kana order from 'ｱ' to 'ﾝ', so 0xB6 gives 'ｶ'.
			AddCharacter(0x00B1,'ｱ',c);
			AddCharacter(0x00B2,'ｲ',c);
			AddCharacter(0x00B3,'ｳ',c);
			AddCharacter(0x00B4,'ｴ',c);
			AddCharacter(0x00B5,'ｵ',c);
			AddCharacter(0x00B6,'ｶ',c);
			AddCharacter(0x00B7,'ｷ',c);
			AddCharacter(0x00B8,'ｸ',c);
			AddCharacter(0x00B9,'ｹ',c);
			AddCharacter(0x00BA,'ｺ',c);
			AddCharacter(0x00BB,'ｻ',c);
			AddCharacter(0x00BC,'ｼ',c);
			AddCharacter(0x00BD,'ｽ',c);
			AddCharacter(0x00BE,'ｾ',c);
			AddCharacter(0x00BF,'ｿ',c);
			AddCharacter(0x00C0,'ﾀ',c);
			AddCharacter(0x00C1,'ﾁ',c);
			AddCharacter(0x00C2,'ﾂ',c);
			AddCharacter(0x00C3,'ﾃ',c);
			AddCharacter(0x00C4,'ﾄ',c);
			AddCharacter(0x00C5,'ﾅ',c);
			AddCharacter(0x00C6,'ﾆ',c);
			AddCharacter(0x00C7,'ﾇ',c);
			AddCharacter(0x00C8,'ﾈ',c);
			AddCharacter(0x00C9,'ﾉ',c);
			AddCharacter(0x00CA,'ﾊ',c);
			AddCharacter(0x00CB,'ﾋ',c);
			AddCharacter(0x00CC,'ﾌ',c);
			AddCharacter(0x00CD,'ﾍ',c);
			AddCharacter(0x00CE,'ﾎ',c);
			AddCharacter(0x00CF,'ﾏ',c);
			AddCharacter(0x00D0,'ﾐ',c);
			AddCharacter(0x00D1,'ﾑ',c);
			AddCharacter(0x00D2,'ﾒ',c);
			AddCharacter(0x00D3,'ﾓ',c);
			AddCharacter(0x00D4,'ﾔ',c);
			AddCharacter(0x00D5,'ﾕ',c);
			AddCharacter(0x00D6,'ﾖ',c);
			AddCharacter(0x00D7,'ﾗ',c);
			AddCharacter(0x00D8,'ﾘ',c);
			AddCharacter(0x00D9,'ﾙ',c);
			AddCharacter(0x00DA,'ﾚ',c);
			AddCharacter(0x00DB,'ﾛ',c);
			AddCharacter(0x00DC,'ﾜ',c);
			AddCharacter(0x00DD,'ﾝ',c);
			// 0xDE and 0xDF pair with the separate halfwidth voiced 'ﾞ' and semi-voiced 'ﾟ' marks.
			// This table has no pair that joins them with a preceding kana.
			AddCharacter(0x00DE,'ﾞ',c);
			// 0xDF is the last pair, which gives 63 upper entries from 0xA1. Bytes 0xE0 through
			// 0xFF get no entry.
			AddCharacter(0x00DF,'ﾟ',c);
		}
	}
}

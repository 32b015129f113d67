namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
    /// <summary>
    /// This class adds the JISX0212 character set to the character converter.
    /// </summary>
public sealed partial class CharacterSetLoaderJapaneseJISX0212 : CharacterSetLoaderDoubleByte
{
    #region CharacterSetLoader Overload

    /// <summary>
    /// Build the tables.
    /// </summary>
    /// <param name="c">Instance of CharacterConverter</param>
protected internal override void BuildTables(CharacterConverter c)
{
    // Each addN call fills a separate block of rows, so the calls touch disjoint (first byte,
    // second byte) pairs and their order does not change the resulting table.
    add2(c);
    add3(c);
    add4(c);
    add5(c);
    add6(c);
}

    #endregion CharacterSetLoader Overload

    #region Private Methods

    /// <summary>
    /// builds table for the rows 0x22 to 0x2B.
    /// </summary>
    /// <param name="c">Instance of CharacterConverter</param>
private void add2(CharacterConverter c)
{
    // The first argument is the JIS X 0212 row (first byte) and the second the cell (second byte),
    // both in the 0x21 to 0x7E range of a 94 by 94 set. Positions that are skipped, such as 0x22
    // 0x21 to 0x22 0x2E, get no entry from this method.
    AddCharacter(0x22, 0x2F, '\u02D8', c); // '˘'
    AddCharacter(0x22, 0x30, '\u02C7', c); // 'ˇ'
    AddCharacter(0x22, 0x31, '\u00B8', c); // '¸'
    AddCharacter(0x22, 0x32, '\u02D9', c); // '˙'
    AddCharacter(0x22, 0x33, '\u02DD', c); // '˝'
    AddCharacter(0x22, 0x34, '\u00AF', c); // '¯'
    AddCharacter(0x22, 0x35, '\u02DB', c); // '˛'
    AddCharacter(0x22, 0x36, '\u02DA', c); // '˚'

    // The tilde sits in this double-byte row as well as in ASCII, so a two-byte 0x22 0x37 sequence
    // decodes to the same character as a single-byte tilde.
    AddCharacter(0x22, 0x37, '\u007E', c); // '~'
    // 0x22 0x38 and 0x22 0x39 give the Greek tonos and dialytika-tonos, which are separate
    // characters from the acute accent and diaeresis.
    AddCharacter(0x22, 0x38, '\u0384', c); // '΄'
    AddCharacter(0x22, 0x39, '\u0385', c); // '΅'
    // Cells jump from 0x39 to 0x42 and again from 0x44 to 0x6B; the cells in between are left
    // unmapped here.
    AddCharacter(0x22, 0x42, '\u00A1', c); // '¡'
    AddCharacter(0x22, 0x43, '\u00A6', c); // '¦'
    AddCharacter(0x22, 0x44, '\u00BF', c); // '¿'
    AddCharacter(0x22, 0x6B, '\u00BA', c); // 'º'
    AddCharacter(0x22, 0x6C, '\u00AA', c); // 'ª'
    AddCharacter(0x22, 0x6D, '\u00A9', c); // '©'
    AddCharacter(0x22, 0x6E, '\u00AE', c); // '®'
    AddCharacter(0x22, 0x6F, '\u2122', c); // '™'
    AddCharacter(0x22, 0x70, '\u00A4', c); // '¤'
    AddCharacter(0x22, 0x71, '\u2116', c); // '№'

    // Row 0x26 adds only accented Greek letters. Capitals use cells 0x61 to 0x6C and small letters
    // 0x71 to 0x7C, with gaps at 0x66, 0x68, 0x6B and 0x6D to 0x70.
    AddCharacter(0x26, 0x61, '\u0386', c); // 'Ά'
    AddCharacter(0x26, 0x62, '\u0388', c); // 'Έ'
    AddCharacter(0x26, 0x63, '\u0389', c); // 'Ή'
    AddCharacter(0x26, 0x64, '\u038A', c); // 'Ί'
    AddCharacter(0x26, 0x65, '\u03AA', c); // 'Ϊ'
    AddCharacter(0x26, 0x67, '\u038C', c); // 'Ό'
    AddCharacter(0x26, 0x69, '\u038E', c); // 'Ύ'
    AddCharacter(0x26, 0x6A, '\u03AB', c); // 'Ϋ'
    AddCharacter(0x26, 0x6C, '\u038F', c); // 'Ώ'
    AddCharacter(0x26, 0x71, '\u03AC', c); // 'ά'
    AddCharacter(0x26, 0x72, '\u03AD', c); // 'έ'
    AddCharacter(0x26, 0x73, '\u03AE', c); // 'ή'
    AddCharacter(0x26, 0x74, '\u03AF', c); // 'ί'
    AddCharacter(0x26, 0x75, '\u03CA', c); // 'ϊ'
    AddCharacter(0x26, 0x76, '\u0390', c); // 'ΐ'
    AddCharacter(0x26, 0x77, '\u03CC', c); // 'ό'
    // The final sigma has its own cell, 0x26 0x78, in the middle of the accented small letters.
    AddCharacter(0x26, 0x78, '\u03C2', c); // 'ς'
    AddCharacter(0x26, 0x79, '\u03CD', c); // 'ύ'
    AddCharacter(0x26, 0x7A, '\u03CB', c); // 'ϋ'
    AddCharacter(0x26, 0x7B, '\u03B0', c); // 'ΰ'
    AddCharacter(0x26, 0x7C, '\u03CE', c); // 'ώ'

    // Row 0x27 adds the Cyrillic letters outside the basic Russian alphabet. Capitals run from
    // cell 0x42 and small letters from cell 0x72, so each small letter's cell is its capital's
    // cell plus 0x30. For example, 0x42 gives U+0402 and 0x72 gives U+0452.
    AddCharacter(0x27, 0x42, '\u0402', c); // 'Ђ'
    AddCharacter(0x27, 0x43, '\u0403', c); // 'Ѓ'
    AddCharacter(0x27, 0x44, '\u0404', c); // 'Є'
    AddCharacter(0x27, 0x45, '\u0405', c); // 'Ѕ'
    AddCharacter(0x27, 0x46, '\u0406', c); // 'І'
    AddCharacter(0x27, 0x47, '\u0407', c); // 'Ї'
    AddCharacter(0x27, 0x48, '\u0408', c); // 'Ј'
    AddCharacter(0x27, 0x49, '\u0409', c); // 'Љ'
    AddCharacter(0x27, 0x4A, '\u040A', c); // 'Њ'
    AddCharacter(0x27, 0x4B, '\u040B', c); // 'Ћ'
    AddCharacter(0x27, 0x4C, '\u040C', c); // 'Ќ'
    // U+040D is skipped, so from this cell onward the cell no longer follows the code point. 0x4D
    // gives U+040E, not U+040D.
    AddCharacter(0x27, 0x4D, '\u040E', c); // 'Ў'
    AddCharacter(0x27, 0x4E, '\u040F', c); // 'Џ'
    AddCharacter(0x27, 0x72, '\u0452', c); // 'ђ'
    AddCharacter(0x27, 0x73, '\u0453', c); // 'ѓ'
    AddCharacter(0x27, 0x74, '\u0454', c); // 'є'
    AddCharacter(0x27, 0x75, '\u0455', c); // 'ѕ'
    AddCharacter(0x27, 0x76, '\u0456', c); // 'і'
    AddCharacter(0x27, 0x77, '\u0457', c); // 'ї'
    AddCharacter(0x27, 0x78, '\u0458', c); // 'ј'
    AddCharacter(0x27, 0x79, '\u0459', c); // 'љ'
    AddCharacter(0x27, 0x7A, '\u045A', c); // 'њ'
    AddCharacter(0x27, 0x7B, '\u045B', c); // 'ћ'
    AddCharacter(0x27, 0x7C, '\u045C', c); // 'ќ'
    AddCharacter(0x27, 0x7D, '\u045E', c); // 'ў'
    AddCharacter(0x27, 0x7E, '\u045F', c); // 'џ'

    // In row 0x29 capitals begin at cell 0x21 and small letters at 0x41, but the two halves are
    // not cell-for-cell partners. Cells 0x23, 0x25, 0x27, 0x2A and 0x2E are unmapped among the
    // capitals, while the small letters fill 0x41 to 0x50 with no gaps.
    AddCharacter(0x29, 0x21, '\u00C6', c); // 'Æ'
    AddCharacter(0x29, 0x22, '\u0110', c); // 'Đ'
    AddCharacter(0x29, 0x24, '\u0126', c); // 'Ħ'
    AddCharacter(0x29, 0x26, '\u0132', c); // 'Ĳ'
    AddCharacter(0x29, 0x28, '\u0141', c); // 'Ł'
    AddCharacter(0x29, 0x29, '\u013F', c); // 'Ŀ'
    AddCharacter(0x29, 0x2B, '\u014A', c); // 'Ŋ'
    AddCharacter(0x29, 0x2C, '\u00D8', c); // 'Ø'
    AddCharacter(0x29, 0x2D, '\u0152', c); // 'Œ'
    AddCharacter(0x29, 0x2F, '\u0166', c); // 'Ŧ'
    AddCharacter(0x29, 0x30, '\u00DE', c); // 'Þ'

    AddCharacter(0x29, 0x41, '\u00E6', c); // 'æ'
    AddCharacter(0x29, 0x42, '\u0111', c); // 'đ'
    AddCharacter(0x29, 0x43, '\u00F0', c); // 'ð'
    AddCharacter(0x29, 0x44, '\u0127', c); // 'ħ'
    // Dotless i, kra and n preceded by apostrophe appear only in small form in this row and have
    // no capital partner.
    AddCharacter(0x29, 0x45, '\u0131', c); // 'ı'
    AddCharacter(0x29, 0x46, '\u0133', c); // 'ĳ'
    AddCharacter(0x29, 0x47, '\u0138', c); // 'ĸ'
    AddCharacter(0x29, 0x48, '\u0142', c); // 'ł'
    AddCharacter(0x29, 0x49, '\u0140', c); // 'ŀ'
    AddCharacter(0x29, 0x4A, '\u0149', c); // 'ŉ'
    AddCharacter(0x29, 0x4B, '\u014B', c); // 'ŋ'
    AddCharacter(0x29, 0x4C, '\u00F8', c); // 'ø'
    AddCharacter(0x29, 0x4D, '\u0153', c); // 'œ'
    // Sharp s is placed among the small letters at 0x29 0x4E, with no capital form.
    AddCharacter(0x29, 0x4E, '\u00DF', c); // 'ß'
    AddCharacter(0x29, 0x4F, '\u0167', c); // 'ŧ'
    AddCharacter(0x29, 0x50, '\u00FE', c); // 'þ'

    // Row 0x2A holds accented Latin capitals and row 0x2B the small letters in the same cell
    // order. For example, cell 0x21 gives U+00C1 in row 0x2A and U+00E1 in row 0x2B.
    AddCharacter(0x2A, 0x21, '\u00C1', c); // 'Á'
    AddCharacter(0x2A, 0x22, '\u00C0', c); // 'À'
    AddCharacter(0x2A, 0x23, '\u00C4', c); // 'Ä'
    AddCharacter(0x2A, 0x24, '\u00C2', c); // 'Â'
    AddCharacter(0x2A, 0x25, '\u0102', c); // 'Ă'
    AddCharacter(0x2A, 0x26, '\u01CD', c); // 'Ǎ'
    AddCharacter(0x2A, 0x27, '\u0100', c); // 'Ā'
    AddCharacter(0x2A, 0x28, '\u0104', c); // 'Ą'
    AddCharacter(0x2A, 0x29, '\u00C5', c); // 'Å'
    AddCharacter(0x2A, 0x2A, '\u00C3', c); // 'Ã'
    AddCharacter(0x2A, 0x2B, '\u0106', c); // 'Ć'
    AddCharacter(0x2A, 0x2C, '\u0108', c); // 'Ĉ'
    AddCharacter(0x2A, 0x2D, '\u010C', c); // 'Č'
    AddCharacter(0x2A, 0x2E, '\u00C7', c); // 'Ç'
    AddCharacter(0x2A, 0x2F, '\u010A', c); // 'Ċ'
    AddCharacter(0x2A, 0x30, '\u010E', c); // 'Ď'
    AddCharacter(0x2A, 0x31, '\u00C9', c); // 'É'
    AddCharacter(0x2A, 0x32, '\u00C8', c); // 'È'
    AddCharacter(0x2A, 0x33, '\u00CB', c); // 'Ë'
    AddCharacter(0x2A, 0x34, '\u00CA', c); // 'Ê'
    AddCharacter(0x2A, 0x35, '\u011A', c); // 'Ě'
    AddCharacter(0x2A, 0x36, '\u0116', c); // 'Ė'
    AddCharacter(0x2A, 0x37, '\u0112', c); // 'Ē'
    AddCharacter(0x2A, 0x38, '\u0118', c); // 'Ę'
    // Cell 0x39 is unmapped in row 0x2A, while row 0x2B uses 0x2B 0x39 for a small g with acute,
    // which has no capital here.
    AddCharacter(0x2A, 0x3A, '\u011C', c); // 'Ĝ'
    AddCharacter(0x2A, 0x3B, '\u011E', c); // 'Ğ'
    AddCharacter(0x2A, 0x3C, '\u0122', c); // 'Ģ'
    AddCharacter(0x2A, 0x3D, '\u0120', c); // 'Ġ'
    AddCharacter(0x2A, 0x3E, '\u0124', c); // 'Ĥ'
    AddCharacter(0x2A, 0x3F, '\u00CD', c); // 'Í'
    AddCharacter(0x2A, 0x40, '\u00CC', c); // 'Ì'
    AddCharacter(0x2A, 0x41, '\u00CF', c); // 'Ï'
    AddCharacter(0x2A, 0x42, '\u00CE', c); // 'Î'
    AddCharacter(0x2A, 0x43, '\u01CF', c); // 'Ǐ'
    AddCharacter(0x2A, 0x44, '\u0130', c); // 'İ'
    AddCharacter(0x2A, 0x45, '\u012A', c); // 'Ī'
    AddCharacter(0x2A, 0x46, '\u012E', c); // 'Į'
    AddCharacter(0x2A, 0x47, '\u0128', c); // 'Ĩ'
    AddCharacter(0x2A, 0x48, '\u0134', c); // 'Ĵ'
    AddCharacter(0x2A, 0x49, '\u0136', c); // 'Ķ'
    AddCharacter(0x2A, 0x4A, '\u0139', c); // 'Ĺ'
    AddCharacter(0x2A, 0x4B, '\u013D', c); // 'Ľ'
    AddCharacter(0x2A, 0x4C, '\u013B', c); // 'Ļ'
    AddCharacter(0x2A, 0x4D, '\u0143', c); // 'Ń'
    AddCharacter(0x2A, 0x4E, '\u0147', c); // 'Ň'
    AddCharacter(0x2A, 0x4F, '\u0145', c); // 'Ņ'
    AddCharacter(0x2A, 0x50, '\u00D1', c); // 'Ñ'
    AddCharacter(0x2A, 0x51, '\u00D3', c); // 'Ó'
    AddCharacter(0x2A, 0x52, '\u00D2', c); // 'Ò'
    AddCharacter(0x2A, 0x53, '\u00D6', c); // 'Ö'
    AddCharacter(0x2A, 0x54, '\u00D4', c); // 'Ô'
    AddCharacter(0x2A, 0x55, '\u01D1', c); // 'Ǒ'
    AddCharacter(0x2A, 0x56, '\u0150', c); // 'Ő'
    AddCharacter(0x2A, 0x57, '\u014C', c); // 'Ō'
    AddCharacter(0x2A, 0x58, '\u00D5', c); // 'Õ'
    AddCharacter(0x2A, 0x59, '\u0154', c); // 'Ŕ'
    AddCharacter(0x2A, 0x5A, '\u0158', c); // 'Ř'
    AddCharacter(0x2A, 0x5B, '\u0156', c); // 'Ŗ'
    AddCharacter(0x2A, 0x5C, '\u015A', c); // 'Ś'
    AddCharacter(0x2A, 0x5D, '\u015C', c); // 'Ŝ'
    AddCharacter(0x2A, 0x5E, '\u0160', c); // 'Š'
    AddCharacter(0x2A, 0x5F, '\u015E', c); // 'Ş'
    AddCharacter(0x2A, 0x60, '\u0164', c); // 'Ť'
    AddCharacter(0x2A, 0x61, '\u0162', c); // 'Ţ'
    AddCharacter(0x2A, 0x62, '\u00DA', c); // 'Ú'
    AddCharacter(0x2A, 0x63, '\u00D9', c); // 'Ù'
    AddCharacter(0x2A, 0x64, '\u00DC', c); // 'Ü'
    AddCharacter(0x2A, 0x65, '\u00DB', c); // 'Û'
    AddCharacter(0x2A, 0x66, '\u016C', c); // 'Ŭ'
    AddCharacter(0x2A, 0x67, '\u01D3', c); // 'Ǔ'
    AddCharacter(0x2A, 0x68, '\u0170', c); // 'Ű'
    AddCharacter(0x2A, 0x69, '\u016A', c); // 'Ū'
    AddCharacter(0x2A, 0x6A, '\u0172', c); // 'Ų'
    AddCharacter(0x2A, 0x6B, '\u016E', c); // 'Ů'
    AddCharacter(0x2A, 0x6C, '\u0168', c); // 'Ũ'
    AddCharacter(0x2A, 0x6D, '\u01D7', c); // 'Ǘ'
    AddCharacter(0x2A, 0x6E, '\u01DB', c); // 'Ǜ'
    AddCharacter(0x2A, 0x6F, '\u01D9', c); // 'Ǚ'
    AddCharacter(0x2A, 0x70, '\u01D5', c); // 'Ǖ'
    AddCharacter(0x2A, 0x71, '\u0174', c); // 'Ŵ'
    AddCharacter(0x2A, 0x72, '\u00DD', c); // 'Ý'
    // Capital Y with diaeresis is U+0178, outside Latin-1, even though its small form at 0x2B 0x73
    // is U+00FF.
    AddCharacter(0x2A, 0x73, '\u0178', c); // 'Ÿ'
    AddCharacter(0x2A, 0x74, '\u0176', c); // 'Ŷ'
    AddCharacter(0x2A, 0x75, '\u0179', c); // 'Ź'
    AddCharacter(0x2A, 0x76, '\u017D', c); // 'Ž'
    AddCharacter(0x2A, 0x77, '\u017B', c); // 'Ż'

    AddCharacter(0x2B, 0x21, '\u00E1', c); // 'á'
    AddCharacter(0x2B, 0x22, '\u00E0', c); // 'à'
    AddCharacter(0x2B, 0x23, '\u00E4', c); // 'ä'
    AddCharacter(0x2B, 0x24, '\u00E2', c); // 'â'
    AddCharacter(0x2B, 0x25, '\u0103', c); // 'ă'
    AddCharacter(0x2B, 0x26, '\u01CE', c); // 'ǎ'
    AddCharacter(0x2B, 0x27, '\u0101', c); // 'ā'
    AddCharacter(0x2B, 0x28, '\u0105', c); // 'ą'
    AddCharacter(0x2B, 0x29, '\u00E5', c); // 'å'
    AddCharacter(0x2B, 0x2A, '\u00E3', c); // 'ã'
    AddCharacter(0x2B, 0x2B, '\u0107', c); // 'ć'
    AddCharacter(0x2B, 0x2C, '\u0109', c); // 'ĉ'
    AddCharacter(0x2B, 0x2D, '\u010D', c); // 'č'
    AddCharacter(0x2B, 0x2E, '\u00E7', c); // 'ç'
    AddCharacter(0x2B, 0x2F, '\u010B', c); // 'ċ'
    AddCharacter(0x2B, 0x30, '\u010F', c); // 'ď'
    AddCharacter(0x2B, 0x31, '\u00E9', c); // 'é'
    AddCharacter(0x2B, 0x32, '\u00E8', c); // 'è'
    AddCharacter(0x2B, 0x33, '\u00EB', c); // 'ë'
    AddCharacter(0x2B, 0x34, '\u00EA', c); // 'ê'
    AddCharacter(0x2B, 0x35, '\u011B', c); // 'ě'
    AddCharacter(0x2B, 0x36, '\u0117', c); // 'ė'
    AddCharacter(0x2B, 0x37, '\u0113', c); // 'ē'
    AddCharacter(0x2B, 0x38, '\u0119', c); // 'ę'
    AddCharacter(0x2B, 0x39, '\u01F5', c); // 'ǵ'
    AddCharacter(0x2B, 0x3A, '\u011D', c); // 'ĝ'
    AddCharacter(0x2B, 0x3B, '\u011F', c); // 'ğ'
    // Cell 0x3C is unmapped in row 0x2B, so small g with cedilla has no entry, although capital G
    // with cedilla is mapped at 0x2A 0x3C.
    AddCharacter(0x2B, 0x3D, '\u0121', c); // 'ġ'
    AddCharacter(0x2B, 0x3E, '\u0125', c); // 'ĥ'
    AddCharacter(0x2B, 0x3F, '\u00ED', c); // 'í'
    AddCharacter(0x2B, 0x40, '\u00EC', c); // 'ì'
    AddCharacter(0x2B, 0x41, '\u00EF', c); // 'ï'
    AddCharacter(0x2B, 0x42, '\u00EE', c); // 'î'
    AddCharacter(0x2B, 0x43, '\u01D0', c); // 'ǐ'
    // Cell 0x44 is skipped because dotless i is already mapped at 0x29 0x45.
    AddCharacter(0x2B, 0x45, '\u012B', c); // 'ī'
    AddCharacter(0x2B, 0x46, '\u012F', c); // 'į'
    AddCharacter(0x2B, 0x47, '\u0129', c); // 'ĩ'
    AddCharacter(0x2B, 0x48, '\u0135', c); // 'ĵ'
    AddCharacter(0x2B, 0x49, '\u0137', c); // 'ķ'
    AddCharacter(0x2B, 0x4A, '\u013A', c); // 'ĺ'
    AddCharacter(0x2B, 0x4B, '\u013E', c); // 'ľ'
    AddCharacter(0x2B, 0x4C, '\u013C', c); // 'ļ'
    AddCharacter(0x2B, 0x4D, '\u0144', c); // 'ń'
    AddCharacter(0x2B, 0x4E, '\u0148', c); // 'ň'
    AddCharacter(0x2B, 0x4F, '\u0146', c); // 'ņ'
    AddCharacter(0x2B, 0x50, '\u00F1', c); // 'ñ'
    AddCharacter(0x2B, 0x51, '\u00F3', c); // 'ó'
    AddCharacter(0x2B, 0x52, '\u00F2', c); // 'ò'
    AddCharacter(0x2B, 0x53, '\u00F6', c); // 'ö'
    AddCharacter(0x2B, 0x54, '\u00F4', c); // 'ô'
    AddCharacter(0x2B, 0x55, '\u01D2', c); // 'ǒ'
    AddCharacter(0x2B, 0x56, '\u0151', c); // 'ő'
    AddCharacter(0x2B, 0x57, '\u014D', c); // 'ō'
    AddCharacter(0x2B, 0x58, '\u00F5', c); // 'õ'
    AddCharacter(0x2B, 0x59, '\u0155', c); // 'ŕ'
    AddCharacter(0x2B, 0x5A, '\u0159', c); // 'ř'
    AddCharacter(0x2B, 0x5B, '\u0157', c); // 'ŗ'
    AddCharacter(0x2B, 0x5C, '\u015B', c); // 'ś'
    AddCharacter(0x2B, 0x5D, '\u015D', c); // 'ŝ'
    AddCharacter(0x2B, 0x5E, '\u0161', c); // 'š'
    AddCharacter(0x2B, 0x5F, '\u015F', c); // 'ş'
    AddCharacter(0x2B, 0x60, '\u0165', c); // 'ť'
    AddCharacter(0x2B, 0x61, '\u0163', c); // 'ţ'
    AddCharacter(0x2B, 0x62, '\u00FA', c); // 'ú'
    AddCharacter(0x2B, 0x63, '\u00F9', c); // 'ù'
    AddCharacter(0x2B, 0x64, '\u00FC', c); // 'ü'
    AddCharacter(0x2B, 0x65, '\u00FB', c); // 'û'
    AddCharacter(0x2B, 0x66, '\u016D', c); // 'ŭ'
    AddCharacter(0x2B, 0x67, '\u01D4', c); // 'ǔ'
    AddCharacter(0x2B, 0x68, '\u0171', c); // 'ű'
    AddCharacter(0x2B, 0x69, '\u016B', c); // 'ū'
    AddCharacter(0x2B, 0x6A, '\u0173', c); // 'ų'
    AddCharacter(0x2B, 0x6B, '\u016F', c); // 'ů'
    AddCharacter(0x2B, 0x6C, '\u0169', c); // 'ũ'
    AddCharacter(0x2B, 0x6D, '\u01D8', c); // 'ǘ'
    AddCharacter(0x2B, 0x6E, '\u01DC', c); // 'ǜ'
    AddCharacter(0x2B, 0x6F, '\u01DA', c); // 'ǚ'
    AddCharacter(0x2B, 0x70, '\u01D6', c); // 'ǖ'
    AddCharacter(0x2B, 0x71, '\u0175', c); // 'ŵ'
    AddCharacter(0x2B, 0x72, '\u00FD', c); // 'ý'
    AddCharacter(0x2B, 0x73, '\u00FF', c); // 'ÿ'
    AddCharacter(0x2B, 0x74, '\u0177', c); // 'ŷ'
    AddCharacter(0x2B, 0x75, '\u017A', c); // 'ź'
    AddCharacter(0x2B, 0x76, '\u017E', c); // 'ž'
    AddCharacter(0x2B, 0x77, '\u017C', c); // 'ż'
}

    #endregion Private Methods
}
}

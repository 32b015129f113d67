/*
 * Fills a CharacterConverter with the pairings of a double-byte Japanese character set, where each
 * code is a first byte and a second byte and maps to one Unicode char. BuildTables is the
 * overriding entry point: it passes the same converter c to add2 through add7 in turn. add2 passes
 * each byte pair and its char to the inherited AddCharacter together with c. Every pair in add2
 * has both bytes between 0x21 and 0x7E, and its first bytes run from 0x21 to 0x28. They cover
 * punctuation and symbols, fullwidth digits and Latin letters, hiragana, katakana, Greek, Cyrillic
 * and box-drawing pieces.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
    public sealed partial class CharacterSetLoaderJapaneseJISX0208 : CharacterSetLoaderDoubleByte
    {
        /// <summary>
        /// Builds nothing itself: it only sequences the add methods, which all write into the one
        /// converter c rather than returning tables. Any pair added here is a pair that c will hold
        /// after the call, so adding or removing a code means editing the matching add method.
        /// </summary>
        protected internal override void BuildTables(CharacterConverter c)
        {
            // add2 runs first, so the rows with first bytes 0x21 to 0x28 are handed to c before
            // any pair that add3 to add7 add.
            add2(c);
            add3(c);
            add4(c);
            add5(c);
            add6(c);
            add7(c);
        }

        /// <summary>
        /// Lists the pairs one call per code rather than computing them. In several rows the chars
        /// do not follow code-point order: Ё sits between Е and Ж although its code point comes
        /// before А. So no constant offset could turn a cell into its char.
        /// </summary>
        private void add2(CharacterConverter c)
        {
            // In the usual row/cell numbering each byte is the number plus 0x20, so this first
            // pair is row 1, cell 1. It maps to the ideographic space U+3000, written as an escape
            // because the literal would look like an ordinary blank.
            AddCharacter(0x21, 0x21, '\u3000', c);
            AddCharacter(0x21, 0x22, '、', c);
            AddCharacter(0x21, 0x23, '。', c);
            // Row 0x21 is the only row here where every second byte from 0x21 to 0x7E gets a call.
            // Its 94 calls run without a gap down to 0x7E.
            AddCharacter(0x21, 0x24, '，', c);
            AddCharacter(0x21, 0x25, '．', c);
            AddCharacter(0x21, 0x26, '・', c);
            AddCharacter(0x21, 0x27, '：', c);
            AddCharacter(0x21, 0x28, '；', c);
            AddCharacter(0x21, 0x29, '？', c);
            AddCharacter(0x21, 0x2A, '！', c);
            AddCharacter(0x21, 0x2B, '゛', c);
            AddCharacter(0x21, 0x2C, '゜', c);
            // This cell maps to the spacing acute accent U+00B4 from the Latin-1 range, not to a
            // fullwidth form. The same holds for the diaeresis at 0x2F.
            AddCharacter(0x21, 0x2D, '´', c);
            AddCharacter(0x21, 0x2E, '｀', c);
            AddCharacter(0x21, 0x2F, '¨', c);
            AddCharacter(0x21, 0x30, '＾', c);
            AddCharacter(0x21, 0x31, '￣', c);
            AddCharacter(0x21, 0x32, '＿', c);
            // Iteration marks follow: two for katakana, two for hiragana, then the ditto mark and
            // the kanji repeat mark.
            AddCharacter(0x21, 0x33, 'ヽ', c);
            AddCharacter(0x21, 0x34, 'ヾ', c);
            AddCharacter(0x21, 0x35, 'ゝ', c);
            AddCharacter(0x21, 0x36, 'ゞ', c);
            AddCharacter(0x21, 0x37, '〃', c);
            AddCharacter(0x21, 0x38, '仝', c);
            AddCharacter(0x21, 0x39, '々', c);
            AddCharacter(0x21, 0x3A, '〆', c);
            // This is the ideographic number zero, not the Latin letter O or the large circle
            // placed at 0x22,0x7E.
            AddCharacter(0x21, 0x3B, '〇', c);
            // The prolonged sound mark, the horizontal bar and the hyphen are three separate chars
            // in three adjacent cells. Code that normalises dashes has to keep them apart here.
            AddCharacter(0x21, 0x3C, 'ー', c);
            AddCharacter(0x21, 0x3D, '―', c);
            AddCharacter(0x21, 0x3E, '‐', c);
            AddCharacter(0x21, 0x3F, '／', c);
            // Unlike its fullwidth neighbours, this cell maps to the backslash U+005C from the
            // ASCII range. The escape is needed because a bare backslash would start a char
            // escape.
            AddCharacter(0x21, 0x40, '\\', c);
            // Maps to the wave dash U+301C, which is a different code point from the fullwidth
            // tilde.
            AddCharacter(0x21, 0x41, '〜', c);
            AddCharacter(0x21, 0x42, '‖', c);
            AddCharacter(0x21, 0x43, '｜', c);
            AddCharacter(0x21, 0x44, '…', c);
            AddCharacter(0x21, 0x45, '‥', c);
            AddCharacter(0x21, 0x46, '‘', c);
            AddCharacter(0x21, 0x47, '’', c);
            AddCharacter(0x21, 0x48, '“', c);
            AddCharacter(0x21, 0x49, '”', c);
            // Paired brackets take consecutive cells from here to 0x5B, each opener immediately
            // followed by its closer, e.g. 0x4A gives （ and 0x4B gives ）.
            AddCharacter(0x21, 0x4A, '（', c);
            AddCharacter(0x21, 0x4B, '）', c);
            AddCharacter(0x21, 0x4C, '〔', c);
            AddCharacter(0x21, 0x4D, '〕', c);
            AddCharacter(0x21, 0x4E, '［', c);
            AddCharacter(0x21, 0x4F, '］', c);
            AddCharacter(0x21, 0x50, '｛', c);
            AddCharacter(0x21, 0x51, '｝', c);
            AddCharacter(0x21, 0x52, '〈', c);
            AddCharacter(0x21, 0x53, '〉', c);
            AddCharacter(0x21, 0x54, '《', c);
            AddCharacter(0x21, 0x55, '》', c);
            AddCharacter(0x21, 0x56, '「', c);
            AddCharacter(0x21, 0x57, '」', c);
            AddCharacter(0x21, 0x58, '『', c);
            AddCharacter(0x21, 0x59, '』', c);
            AddCharacter(0x21, 0x5A, '【', c);
            AddCharacter(0x21, 0x5B, '】', c);
            AddCharacter(0x21, 0x5C, '＋', c);
            // Maps to the mathematical minus sign U+2212, not the ASCII hyphen-minus or the hyphen
            // at 0x3E.
            AddCharacter(0x21, 0x5D, '−', c);
            AddCharacter(0x21, 0x5E, '±', c);
            AddCharacter(0x21, 0x5F, '×', c);
            AddCharacter(0x21, 0x60, '÷', c);
            AddCharacter(0x21, 0x61, '＝', c);
            AddCharacter(0x21, 0x62, '≠', c);
            AddCharacter(0x21, 0x63, '＜', c);
            AddCharacter(0x21, 0x64, '＞', c);
            AddCharacter(0x21, 0x65, '≦', c);
            AddCharacter(0x21, 0x66, '≧', c);
            AddCharacter(0x21, 0x67, '∞', c);
            AddCharacter(0x21, 0x68, '∴', c);
            AddCharacter(0x21, 0x69, '♂', c);
            AddCharacter(0x21, 0x6A, '♀', c);
            AddCharacter(0x21, 0x6B, '°', c);
            AddCharacter(0x21, 0x6C, '′', c);
            AddCharacter(0x21, 0x6D, '″', c);
            AddCharacter(0x21, 0x6E, '℃', c);
            // The fullwidth yen sign, unlike the backslash at 0x40, is a fullwidth form.
            AddCharacter(0x21, 0x6F, '￥', c);
            AddCharacter(0x21, 0x70, '＄', c);
            // Cent and pound map to the Latin-1 signs U+00A2 and U+00A3, not to fullwidth forms.
            AddCharacter(0x21, 0x71, '¢', c);
            AddCharacter(0x21, 0x72, '£', c);
            AddCharacter(0x21, 0x73, '％', c);
            AddCharacter(0x21, 0x74, '＃', c);
            AddCharacter(0x21, 0x75, '＆', c);
            AddCharacter(0x21, 0x76, '＊', c);
            AddCharacter(0x21, 0x77, '＠', c);
            AddCharacter(0x21, 0x78, '§', c);
            AddCharacter(0x21, 0x79, '☆', c);
            AddCharacter(0x21, 0x7A, '★', c);
            AddCharacter(0x21, 0x7B, '○', c);
            AddCharacter(0x21, 0x7C, '●', c);
            AddCharacter(0x21, 0x7D, '◎', c);
            // Row 0x21 ends at second byte 0x7E, the highest value any pair in add2 uses; the next
            // cell starts row 0x22 at 0x21 again.
            AddCharacter(0x21, 0x7E, '◇', c);
            // Row 0x22 has gaps. Second bytes 0x2F to 0x39, 0x42 to 0x49, 0x51 to 0x5B, 0x6B to
            // 0x71 and 0x7A to 0x7D get no call, leaving 53 pairs in this row.
            AddCharacter(0x22, 0x21, '◆', c);
            AddCharacter(0x22, 0x22, '□', c);
            AddCharacter(0x22, 0x23, '■', c);
            AddCharacter(0x22, 0x24, '△', c);
            AddCharacter(0x22, 0x25, '▲', c);
            AddCharacter(0x22, 0x26, '▽', c);
            AddCharacter(0x22, 0x27, '▼', c);
            AddCharacter(0x22, 0x28, '※', c);
            AddCharacter(0x22, 0x29, '〒', c);
            AddCharacter(0x22, 0x2A, '→', c);
            AddCharacter(0x22, 0x2B, '←', c);
            AddCharacter(0x22, 0x2C, '↑', c);
            AddCharacter(0x22, 0x2D, '↓', c);
            // After this cell the row jumps from 0x2E to 0x3A, skipping the first gap.
            AddCharacter(0x22, 0x2E, '〓', c);
            // The set-theory symbols take eight consecutive cells, 0x3A to 0x41.
            AddCharacter(0x22, 0x3A, '∈', c);
            AddCharacter(0x22, 0x3B, '∋', c);
            AddCharacter(0x22, 0x3C, '⊆', c);
            AddCharacter(0x22, 0x3D, '⊇', c);
            AddCharacter(0x22, 0x3E, '⊂', c);
            AddCharacter(0x22, 0x3F, '⊃', c);
            AddCharacter(0x22, 0x40, '∪', c);
            AddCharacter(0x22, 0x41, '∩', c);
            // Logic symbols take 0x4A to 0x50 after the second gap.
            AddCharacter(0x22, 0x4A, '∧', c);
            AddCharacter(0x22, 0x4B, '∨', c);
            AddCharacter(0x22, 0x4C, '¬', c);
            AddCharacter(0x22, 0x4D, '⇒', c);
            AddCharacter(0x22, 0x4E, '⇔', c);
            AddCharacter(0x22, 0x4F, '∀', c);
            AddCharacter(0x22, 0x50, '∃', c);
            // Geometry and analysis symbols run unbroken from 0x5C to 0x6A.
            AddCharacter(0x22, 0x5C, '∠', c);
            AddCharacter(0x22, 0x5D, '⊥', c);
            AddCharacter(0x22, 0x5E, '⌒', c);
            AddCharacter(0x22, 0x5F, '∂', c);
            AddCharacter(0x22, 0x60, '∇', c);
            AddCharacter(0x22, 0x61, '≡', c);
            AddCharacter(0x22, 0x62, '≒', c);
            AddCharacter(0x22, 0x63, '≪', c);
            AddCharacter(0x22, 0x64, '≫', c);
            AddCharacter(0x22, 0x65, '√', c);
            AddCharacter(0x22, 0x66, '∽', c);
            AddCharacter(0x22, 0x67, '∝', c);
            AddCharacter(0x22, 0x68, '∵', c);
            AddCharacter(0x22, 0x69, '∫', c);
            AddCharacter(0x22, 0x6A, '∬', c);
            // The angstrom sign is written as Å, the Latin letter A with ring U+00C5, not as the
            // separate angstrom sign code point.
            AddCharacter(0x22, 0x72, 'Å', c);
            AddCharacter(0x22, 0x73, '‰', c);
            AddCharacter(0x22, 0x74, '♯', c);
            AddCharacter(0x22, 0x75, '♭', c);
            AddCharacter(0x22, 0x76, '♪', c);
            AddCharacter(0x22, 0x77, '†', c);
            AddCharacter(0x22, 0x78, '‡', c);
            AddCharacter(0x22, 0x79, '¶', c);
            // The large circle is the only pair in row 0x22 after 0x79; cells 0x7A to 0x7D stay
            // empty.
            AddCharacter(0x22, 0x7E, '◯', c);
            // In row 0x23 the second byte equals the ASCII code of the matching narrow char. 0x30
            // is ASCII '0' and gets fullwidth ０, and 0x41 is ASCII 'A' and gets Ａ. Cells 0x21 to
            // 0x2F, 0x3A to 0x40, 0x5B to 0x60 and 0x7B to 0x7E get no call.
            AddCharacter(0x23, 0x30, '０', c);
            AddCharacter(0x23, 0x31, '１', c);
            AddCharacter(0x23, 0x32, '２', c);
            AddCharacter(0x23, 0x33, '３', c);
            AddCharacter(0x23, 0x34, '４', c);
            AddCharacter(0x23, 0x35, '５', c);
            AddCharacter(0x23, 0x36, '６', c);
            AddCharacter(0x23, 0x37, '７', c);
            AddCharacter(0x23, 0x38, '８', c);
            AddCharacter(0x23, 0x39, '９', c);
            // Uppercase fullwidth Latin letters take 0x41 to 0x5A, 26 cells.
            AddCharacter(0x23, 0x41, 'Ａ', c);
            AddCharacter(0x23, 0x42, 'Ｂ', c);
            AddCharacter(0x23, 0x43, 'Ｃ', c);
            AddCharacter(0x23, 0x44, 'Ｄ', c);
            AddCharacter(0x23, 0x45, 'Ｅ', c);
            AddCharacter(0x23, 0x46, 'Ｆ', c);
            AddCharacter(0x23, 0x47, 'Ｇ', c);
            AddCharacter(0x23, 0x48, 'Ｈ', c);
            AddCharacter(0x23, 0x49, 'Ｉ', c);
            AddCharacter(0x23, 0x4A, 'Ｊ', c);
            AddCharacter(0x23, 0x4B, 'Ｋ', c);
            AddCharacter(0x23, 0x4C, 'Ｌ', c);
            AddCharacter(0x23, 0x4D, 'Ｍ', c);
            AddCharacter(0x23, 0x4E, 'Ｎ', c);
            AddCharacter(0x23, 0x4F, 'Ｏ', c);
            AddCharacter(0x23, 0x50, 'Ｐ', c);
            AddCharacter(0x23, 0x51, 'Ｑ', c);
            AddCharacter(0x23, 0x52, 'Ｒ', c);
            AddCharacter(0x23, 0x53, 'Ｓ', c);
            AddCharacter(0x23, 0x54, 'Ｔ', c);
            AddCharacter(0x23, 0x55, 'Ｕ', c);
            AddCharacter(0x23, 0x56, 'Ｖ', c);
            AddCharacter(0x23, 0x57, 'Ｗ', c);
            AddCharacter(0x23, 0x58, 'Ｘ', c);
            AddCharacter(0x23, 0x59, 'Ｙ', c);
            AddCharacter(0x23, 0x5A, 'Ｚ', c);
            // Lowercase letters start 0x20 after their capitals, as in ASCII. Ａ is 0x41 and ａ is
            // 0x61.
            AddCharacter(0x23, 0x61, 'ａ', c);
            AddCharacter(0x23, 0x62, 'ｂ', c);
            AddCharacter(0x23, 0x63, 'ｃ', c);
            AddCharacter(0x23, 0x64, 'ｄ', c);
            AddCharacter(0x23, 0x65, 'ｅ', c);
            AddCharacter(0x23, 0x66, 'ｆ', c);
            AddCharacter(0x23, 0x67, 'ｇ', c);
            AddCharacter(0x23, 0x68, 'ｈ', c);
            AddCharacter(0x23, 0x69, 'ｉ', c);
            AddCharacter(0x23, 0x6A, 'ｊ', c);
            AddCharacter(0x23, 0x6B, 'ｋ', c);
            AddCharacter(0x23, 0x6C, 'ｌ', c);
            AddCharacter(0x23, 0x6D, 'ｍ', c);
            AddCharacter(0x23, 0x6E, 'ｎ', c);
            AddCharacter(0x23, 0x6F, 'ｏ', c);
            AddCharacter(0x23, 0x70, 'ｐ', c);
            AddCharacter(0x23, 0x71, 'ｑ', c);
            AddCharacter(0x23, 0x72, 'ｒ', c);
            AddCharacter(0x23, 0x73, 'ｓ', c);
            AddCharacter(0x23, 0x74, 'ｔ', c);
            AddCharacter(0x23, 0x75, 'ｕ', c);
            AddCharacter(0x23, 0x76, 'ｖ', c);
            AddCharacter(0x23, 0x77, 'ｗ', c);
            AddCharacter(0x23, 0x78, 'ｘ', c);
            AddCharacter(0x23, 0x79, 'ｙ', c);
            AddCharacter(0x23, 0x7A, 'ｚ', c);
            // Hiragana fill row 0x24 from 0x21 to 0x73 with no gap, 83 pairs. Small vowels sit
            // just before their full-size forms, e.g. ぁ at 0x21 and あ at 0x22.
            AddCharacter(0x24, 0x21, 'ぁ', c);
            AddCharacter(0x24, 0x22, 'あ', c);
            AddCharacter(0x24, 0x23, 'ぃ', c);
            AddCharacter(0x24, 0x24, 'い', c);
            AddCharacter(0x24, 0x25, 'ぅ', c);
            AddCharacter(0x24, 0x26, 'う', c);
            AddCharacter(0x24, 0x27, 'ぇ', c);
            AddCharacter(0x24, 0x28, 'え', c);
            AddCharacter(0x24, 0x29, 'ぉ', c);
            AddCharacter(0x24, 0x2A, 'お', c);
            AddCharacter(0x24, 0x2B, 'か', c);
            // Each voiced kana takes the cell right after its unvoiced base. か is 0x2B and が is
            // 0x2C.
            AddCharacter(0x24, 0x2C, 'が', c);
            AddCharacter(0x24, 0x2D, 'き', c);
            AddCharacter(0x24, 0x2E, 'ぎ', c);
            AddCharacter(0x24, 0x2F, 'く', c);
            AddCharacter(0x24, 0x30, 'ぐ', c);
            AddCharacter(0x24, 0x31, 'け', c);
            AddCharacter(0x24, 0x32, 'げ', c);
            AddCharacter(0x24, 0x33, 'こ', c);
            AddCharacter(0x24, 0x34, 'ご', c);
            AddCharacter(0x24, 0x35, 'さ', c);
            AddCharacter(0x24, 0x36, 'ざ', c);
            AddCharacter(0x24, 0x37, 'し', c);
            AddCharacter(0x24, 0x38, 'じ', c);
            AddCharacter(0x24, 0x39, 'す', c);
            AddCharacter(0x24, 0x3A, 'ず', c);
            AddCharacter(0x24, 0x3B, 'せ', c);
            AddCharacter(0x24, 0x3C, 'ぜ', c);
            AddCharacter(0x24, 0x3D, 'そ', c);
            AddCharacter(0x24, 0x3E, 'ぞ', c);
            AddCharacter(0x24, 0x3F, 'た', c);
            AddCharacter(0x24, 0x40, 'だ', c);
            AddCharacter(0x24, 0x41, 'ち', c);
            AddCharacter(0x24, 0x42, 'ぢ', c);
            // The small っ at 0x43 precedes the full-size つ at 0x44, following the
            // small-before-full pattern of the vowels.
            AddCharacter(0x24, 0x43, 'っ', c);
            AddCharacter(0x24, 0x44, 'つ', c);
            AddCharacter(0x24, 0x45, 'づ', c);
            AddCharacter(0x24, 0x46, 'て', c);
            AddCharacter(0x24, 0x47, 'で', c);
            AddCharacter(0x24, 0x48, 'と', c);
            AddCharacter(0x24, 0x49, 'ど', c);
            AddCharacter(0x24, 0x4A, 'な', c);
            AddCharacter(0x24, 0x4B, 'に', c);
            AddCharacter(0x24, 0x4C, 'ぬ', c);
            AddCharacter(0x24, 0x4D, 'ね', c);
            AddCharacter(0x24, 0x4E, 'の', c);
            // The は-row kana take three cells each, base, voiced and semi-voiced: は 0x4F, ば 0x50,
            // ぱ 0x51.
            AddCharacter(0x24, 0x4F, 'は', c);
            AddCharacter(0x24, 0x50, 'ば', c);
            AddCharacter(0x24, 0x51, 'ぱ', c);
            AddCharacter(0x24, 0x52, 'ひ', c);
            AddCharacter(0x24, 0x53, 'び', c);
            AddCharacter(0x24, 0x54, 'ぴ', c);
            AddCharacter(0x24, 0x55, 'ふ', c);
            AddCharacter(0x24, 0x56, 'ぶ', c);
            AddCharacter(0x24, 0x57, 'ぷ', c);
            AddCharacter(0x24, 0x58, 'へ', c);
            AddCharacter(0x24, 0x59, 'べ', c);
            AddCharacter(0x24, 0x5A, 'ぺ', c);
            AddCharacter(0x24, 0x5B, 'ほ', c);
            AddCharacter(0x24, 0x5C, 'ぼ', c);
            AddCharacter(0x24, 0x5D, 'ぽ', c);
            AddCharacter(0x24, 0x5E, 'ま', c);
            AddCharacter(0x24, 0x5F, 'み', c);
            AddCharacter(0x24, 0x60, 'む', c);
            AddCharacter(0x24, 0x61, 'め', c);
            AddCharacter(0x24, 0x62, 'も', c);
            AddCharacter(0x24, 0x63, 'ゃ', c);
            AddCharacter(0x24, 0x64, 'や', c);
            AddCharacter(0x24, 0x65, 'ゅ', c);
            AddCharacter(0x24, 0x66, 'ゆ', c);
            AddCharacter(0x24, 0x67, 'ょ', c);
            AddCharacter(0x24, 0x68, 'よ', c);
            AddCharacter(0x24, 0x69, 'ら', c);
            AddCharacter(0x24, 0x6A, 'り', c);
            AddCharacter(0x24, 0x6B, 'る', c);
            AddCharacter(0x24, 0x6C, 'れ', c);
            AddCharacter(0x24, 0x6D, 'ろ', c);
            // Small ゎ precedes わ, and the archaic ゐ and ゑ keep their own cells before を.
            AddCharacter(0x24, 0x6E, 'ゎ', c);
            AddCharacter(0x24, 0x6F, 'わ', c);
            AddCharacter(0x24, 0x70, 'ゐ', c);
            AddCharacter(0x24, 0x71, 'ゑ', c);
            AddCharacter(0x24, 0x72, 'を', c);
            // Row 0x24 ends at 0x73, so cells 0x74 to 0x7E have no hiragana pair.
            AddCharacter(0x24, 0x73, 'ん', c);
            // Katakana in row 0x25 reuse the hiragana cell numbers: あ is 0x24,0x22 and ア is
            // 0x25,0x22. Only the first byte differs for the 83 shared kana.
            AddCharacter(0x25, 0x21, 'ァ', c);
            AddCharacter(0x25, 0x22, 'ア', c);
            AddCharacter(0x25, 0x23, 'ィ', c);
            AddCharacter(0x25, 0x24, 'イ', c);
            AddCharacter(0x25, 0x25, 'ゥ', c);
            AddCharacter(0x25, 0x26, 'ウ', c);
            AddCharacter(0x25, 0x27, 'ェ', c);
            AddCharacter(0x25, 0x28, 'エ', c);
            AddCharacter(0x25, 0x29, 'ォ', c);
            AddCharacter(0x25, 0x2A, 'オ', c);
            AddCharacter(0x25, 0x2B, 'カ', c);
            AddCharacter(0x25, 0x2C, 'ガ', c);
            AddCharacter(0x25, 0x2D, 'キ', c);
            AddCharacter(0x25, 0x2E, 'ギ', c);
            AddCharacter(0x25, 0x2F, 'ク', c);
            AddCharacter(0x25, 0x30, 'グ', c);
            AddCharacter(0x25, 0x31, 'ケ', c);
            AddCharacter(0x25, 0x32, 'ゲ', c);
            AddCharacter(0x25, 0x33, 'コ', c);
            AddCharacter(0x25, 0x34, 'ゴ', c);
            AddCharacter(0x25, 0x35, 'サ', c);
            AddCharacter(0x25, 0x36, 'ザ', c);
            AddCharacter(0x25, 0x37, 'シ', c);
            AddCharacter(0x25, 0x38, 'ジ', c);
            AddCharacter(0x25, 0x39, 'ス', c);
            AddCharacter(0x25, 0x3A, 'ズ', c);
            AddCharacter(0x25, 0x3B, 'セ', c);
            AddCharacter(0x25, 0x3C, 'ゼ', c);
            AddCharacter(0x25, 0x3D, 'ソ', c);
            AddCharacter(0x25, 0x3E, 'ゾ', c);
            AddCharacter(0x25, 0x3F, 'タ', c);
            AddCharacter(0x25, 0x40, 'ダ', c);
            AddCharacter(0x25, 0x41, 'チ', c);
            AddCharacter(0x25, 0x42, 'ヂ', c);
            AddCharacter(0x25, 0x43, 'ッ', c);
            AddCharacter(0x25, 0x44, 'ツ', c);
            AddCharacter(0x25, 0x45, 'ヅ', c);
            AddCharacter(0x25, 0x46, 'テ', c);
            AddCharacter(0x25, 0x47, 'デ', c);
            AddCharacter(0x25, 0x48, 'ト', c);
            AddCharacter(0x25, 0x49, 'ド', c);
            AddCharacter(0x25, 0x4A, 'ナ', c);
            AddCharacter(0x25, 0x4B, 'ニ', c);
            AddCharacter(0x25, 0x4C, 'ヌ', c);
            AddCharacter(0x25, 0x4D, 'ネ', c);
            AddCharacter(0x25, 0x4E, 'ノ', c);
            AddCharacter(0x25, 0x4F, 'ハ', c);
            AddCharacter(0x25, 0x50, 'バ', c);
            AddCharacter(0x25, 0x51, 'パ', c);
            AddCharacter(0x25, 0x52, 'ヒ', c);
            AddCharacter(0x25, 0x53, 'ビ', c);
            AddCharacter(0x25, 0x54, 'ピ', c);
            AddCharacter(0x25, 0x55, 'フ', c);
            AddCharacter(0x25, 0x56, 'ブ', c);
            AddCharacter(0x25, 0x57, 'プ', c);
            AddCharacter(0x25, 0x58, 'ヘ', c);
            AddCharacter(0x25, 0x59, 'ベ', c);
            AddCharacter(0x25, 0x5A, 'ペ', c);
            AddCharacter(0x25, 0x5B, 'ホ', c);
            AddCharacter(0x25, 0x5C, 'ボ', c);
            AddCharacter(0x25, 0x5D, 'ポ', c);
            AddCharacter(0x25, 0x5E, 'マ', c);
            AddCharacter(0x25, 0x5F, 'ミ', c);
            AddCharacter(0x25, 0x60, 'ム', c);
            AddCharacter(0x25, 0x61, 'メ', c);
            AddCharacter(0x25, 0x62, 'モ', c);
            AddCharacter(0x25, 0x63, 'ャ', c);
            AddCharacter(0x25, 0x64, 'ヤ', c);
            AddCharacter(0x25, 0x65, 'ュ', c);
            AddCharacter(0x25, 0x66, 'ユ', c);
            AddCharacter(0x25, 0x67, 'ョ', c);
            AddCharacter(0x25, 0x68, 'ヨ', c);
            AddCharacter(0x25, 0x69, 'ラ', c);
            AddCharacter(0x25, 0x6A, 'リ', c);
            AddCharacter(0x25, 0x6B, 'ル', c);
            AddCharacter(0x25, 0x6C, 'レ', c);
            AddCharacter(0x25, 0x6D, 'ロ', c);
            AddCharacter(0x25, 0x6E, 'ヮ', c);
            AddCharacter(0x25, 0x6F, 'ワ', c);
            AddCharacter(0x25, 0x70, 'ヰ', c);
            AddCharacter(0x25, 0x71, 'ヱ', c);
            AddCharacter(0x25, 0x72, 'ヲ', c);
            AddCharacter(0x25, 0x73, 'ン', c);
            // ヴ, ヵ and ヶ extend the katakana row to 0x76. Row 0x24 stops at 0x73, so these three
            // have no hiragana counterpart in add2. Row 0x25 totals 86 pairs.
            AddCharacter(0x25, 0x74, 'ヴ', c);
            AddCharacter(0x25, 0x75, 'ヵ', c);
            AddCharacter(0x25, 0x76, 'ヶ', c);
            // Greek capitals take row 0x26 cells 0x21 to 0x38, 24 letters in alphabet order.
            AddCharacter(0x26, 0x21, 'Α', c);
            AddCharacter(0x26, 0x22, 'Β', c);
            AddCharacter(0x26, 0x23, 'Γ', c);
            AddCharacter(0x26, 0x24, 'Δ', c);
            AddCharacter(0x26, 0x25, 'Ε', c);
            AddCharacter(0x26, 0x26, 'Ζ', c);
            AddCharacter(0x26, 0x27, 'Η', c);
            AddCharacter(0x26, 0x28, 'Θ', c);
            AddCharacter(0x26, 0x29, 'Ι', c);
            AddCharacter(0x26, 0x2A, 'Κ', c);
            AddCharacter(0x26, 0x2B, 'Λ', c);
            AddCharacter(0x26, 0x2C, 'Μ', c);
            AddCharacter(0x26, 0x2D, 'Ν', c);
            AddCharacter(0x26, 0x2E, 'Ξ', c);
            AddCharacter(0x26, 0x2F, 'Ο', c);
            AddCharacter(0x26, 0x30, 'Π', c);
            AddCharacter(0x26, 0x31, 'Ρ', c);
            AddCharacter(0x26, 0x32, 'Σ', c);
            AddCharacter(0x26, 0x33, 'Τ', c);
            AddCharacter(0x26, 0x34, 'Υ', c);
            AddCharacter(0x26, 0x35, 'Φ', c);
            AddCharacter(0x26, 0x36, 'Χ', c);
            AddCharacter(0x26, 0x37, 'Ψ', c);
            AddCharacter(0x26, 0x38, 'Ω', c);
            // Greek small letters start exactly 0x20 after their capitals. Α is 0x21 and α is
            // 0x41, and cells 0x39 to 0x40 and 0x59 to 0x7E get no call.
            AddCharacter(0x26, 0x41, 'α', c);
            AddCharacter(0x26, 0x42, 'β', c);
            AddCharacter(0x26, 0x43, 'γ', c);
            AddCharacter(0x26, 0x44, 'δ', c);
            AddCharacter(0x26, 0x45, 'ε', c);
            AddCharacter(0x26, 0x46, 'ζ', c);
            AddCharacter(0x26, 0x47, 'η', c);
            AddCharacter(0x26, 0x48, 'θ', c);
            AddCharacter(0x26, 0x49, 'ι', c);
            AddCharacter(0x26, 0x4A, 'κ', c);
            AddCharacter(0x26, 0x4B, 'λ', c);
            AddCharacter(0x26, 0x4C, 'μ', c);
            AddCharacter(0x26, 0x4D, 'ν', c);
            AddCharacter(0x26, 0x4E, 'ξ', c);
            AddCharacter(0x26, 0x4F, 'ο', c);
            AddCharacter(0x26, 0x50, 'π', c);
            AddCharacter(0x26, 0x51, 'ρ', c);
            AddCharacter(0x26, 0x52, 'σ', c);
            AddCharacter(0x26, 0x53, 'τ', c);
            AddCharacter(0x26, 0x54, 'υ', c);
            AddCharacter(0x26, 0x55, 'φ', c);
            AddCharacter(0x26, 0x56, 'χ', c);
            AddCharacter(0x26, 0x57, 'ψ', c);
            AddCharacter(0x26, 0x58, 'ω', c);
            // Cyrillic capitals take row 0x27 cells 0x21 to 0x41, 33 letters.
            AddCharacter(0x27, 0x21, 'А', c);
            AddCharacter(0x27, 0x22, 'Б', c);
            AddCharacter(0x27, 0x23, 'В', c);
            AddCharacter(0x27, 0x24, 'Г', c);
            AddCharacter(0x27, 0x25, 'Д', c);
            AddCharacter(0x27, 0x26, 'Е', c);
            // Ё is placed between Е and Ж by cell number, although its Unicode code point U+0401
            // is lower than А at U+0410.
            AddCharacter(0x27, 0x27, 'Ё', c);
            AddCharacter(0x27, 0x28, 'Ж', c);
            AddCharacter(0x27, 0x29, 'З', c);
            AddCharacter(0x27, 0x2A, 'И', c);
            AddCharacter(0x27, 0x2B, 'Й', c);
            AddCharacter(0x27, 0x2C, 'К', c);
            AddCharacter(0x27, 0x2D, 'Л', c);
            AddCharacter(0x27, 0x2E, 'М', c);
            AddCharacter(0x27, 0x2F, 'Н', c);
            AddCharacter(0x27, 0x30, 'О', c);
            AddCharacter(0x27, 0x31, 'П', c);
            AddCharacter(0x27, 0x32, 'Р', c);
            AddCharacter(0x27, 0x33, 'С', c);
            AddCharacter(0x27, 0x34, 'Т', c);
            AddCharacter(0x27, 0x35, 'У', c);
            AddCharacter(0x27, 0x36, 'Ф', c);
            AddCharacter(0x27, 0x37, 'Х', c);
            AddCharacter(0x27, 0x38, 'Ц', c);
            AddCharacter(0x27, 0x39, 'Ч', c);
            AddCharacter(0x27, 0x3A, 'Ш', c);
            AddCharacter(0x27, 0x3B, 'Щ', c);
            AddCharacter(0x27, 0x3C, 'Ъ', c);
            AddCharacter(0x27, 0x3D, 'Ы', c);
            AddCharacter(0x27, 0x3E, 'Ь', c);
            AddCharacter(0x27, 0x3F, 'Э', c);
            AddCharacter(0x27, 0x40, 'Ю', c);
            AddCharacter(0x27, 0x41, 'Я', c);
            // Cyrillic small letters start 0x30 after their capitals rather than the 0x20 used for
            // Greek. А is 0x21 and а is 0x51.
            AddCharacter(0x27, 0x51, 'а', c);
            AddCharacter(0x27, 0x52, 'б', c);
            AddCharacter(0x27, 0x53, 'в', c);
            AddCharacter(0x27, 0x54, 'г', c);
            AddCharacter(0x27, 0x55, 'д', c);
            AddCharacter(0x27, 0x56, 'е', c);
            AddCharacter(0x27, 0x57, 'ё', c);
            AddCharacter(0x27, 0x58, 'ж', c);
            AddCharacter(0x27, 0x59, 'з', c);
            AddCharacter(0x27, 0x5A, 'и', c);
            AddCharacter(0x27, 0x5B, 'й', c);
            AddCharacter(0x27, 0x5C, 'к', c);
            AddCharacter(0x27, 0x5D, 'л', c);
            AddCharacter(0x27, 0x5E, 'м', c);
            AddCharacter(0x27, 0x5F, 'н', c);
            AddCharacter(0x27, 0x60, 'о', c);
            AddCharacter(0x27, 0x61, 'п', c);
            AddCharacter(0x27, 0x62, 'р', c);
            AddCharacter(0x27, 0x63, 'с', c);
            AddCharacter(0x27, 0x64, 'т', c);
            AddCharacter(0x27, 0x65, 'у', c);
            AddCharacter(0x27, 0x66, 'ф', c);
            AddCharacter(0x27, 0x67, 'х', c);
            AddCharacter(0x27, 0x68, 'ц', c);
            AddCharacter(0x27, 0x69, 'ч', c);
            AddCharacter(0x27, 0x6A, 'ш', c);
            AddCharacter(0x27, 0x6B, 'щ', c);
            AddCharacter(0x27, 0x6C, 'ъ', c);
            AddCharacter(0x27, 0x6D, 'ы', c);
            AddCharacter(0x27, 0x6E, 'ь', c);
            AddCharacter(0x27, 0x6F, 'э', c);
            AddCharacter(0x27, 0x70, 'ю', c);
            // Row 0x27 ends at 0x71, so cells 0x72 to 0x7E get no Cyrillic pair.
            AddCharacter(0x27, 0x71, 'я', c);
            // Box-drawing pieces fill row 0x28 from 0x21 to 0x40, 32 pairs. The first 11, up to
            // 0x2B, are thin-line pieces.
            AddCharacter(0x28, 0x21, '─', c);
            AddCharacter(0x28, 0x22, '│', c);
            AddCharacter(0x28, 0x23, '┌', c);
            AddCharacter(0x28, 0x24, '┐', c);
            AddCharacter(0x28, 0x25, '┘', c);
            AddCharacter(0x28, 0x26, '└', c);
            AddCharacter(0x28, 0x27, '├', c);
            AddCharacter(0x28, 0x28, '┬', c);
            AddCharacter(0x28, 0x29, '┤', c);
            AddCharacter(0x28, 0x2A, '┴', c);
            AddCharacter(0x28, 0x2B, '┼', c);
            // Cells 0x2C to 0x36 repeat the same 11 shapes in heavy lines. For example, thin ─ is
            // 0x21 and heavy ━ is 0x2C, which is 11 cells later.
            AddCharacter(0x28, 0x2C, '━', c);
            AddCharacter(0x28, 0x2D, '┃', c);
            AddCharacter(0x28, 0x2E, '┏', c);
            AddCharacter(0x28, 0x2F, '┓', c);
            AddCharacter(0x28, 0x30, '┛', c);
            AddCharacter(0x28, 0x31, '┗', c);
            AddCharacter(0x28, 0x32, '┣', c);
            AddCharacter(0x28, 0x33, '┳', c);
            AddCharacter(0x28, 0x34, '┫', c);
            AddCharacter(0x28, 0x35, '┻', c);
            AddCharacter(0x28, 0x36, '╋', c);
            // Cells 0x37 to 0x40 hold 10 mixed pieces that join heavy and thin strokes.
            AddCharacter(0x28, 0x37, '┠', c);
            AddCharacter(0x28, 0x38, '┯', c);
            AddCharacter(0x28, 0x39, '┨', c);
            AddCharacter(0x28, 0x3A, '┷', c);
            AddCharacter(0x28, 0x3B, '┿', c);
            AddCharacter(0x28, 0x3C, '┝', c);
            AddCharacter(0x28, 0x3D, '┰', c);
            AddCharacter(0x28, 0x3E, '┥', c);
            AddCharacter(0x28, 0x3F, '┸', c);
            // This is the last pair add2 hands to c. add2 makes no call with first byte 0x28 and a
            // second byte above 0x40.
            AddCharacter(0x28, 0x40, '╂', c);
        }
    }
}

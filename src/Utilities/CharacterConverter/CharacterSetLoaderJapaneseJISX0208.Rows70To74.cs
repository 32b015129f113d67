/*
 * Registers the JIS X 0208 double-byte codes whose first byte runs from 0x70 through 0x74, pairing
 * each code with the Unicode character it stands for. The private add7 method makes one
 * AddCharacter call per code. Each call passes the first (row) byte, the second (cell) byte, the
 * character, and the converter c that add7 was handed, so every entry lands in whatever converter
 * the caller supplies. Rows 0x70 to 0x73 are full, with 94 cells each from 0x21 to 0x7e, while row
 * 0x74 holds only cells 0x21 to 0x26, giving 382 calls in all. This part of the partial class adds
 * only an empty constructor and this one table method.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
    /// <summary>
    /// JIS X 0208 does not have a file in http://www.unicode.org/Public/MAPPINGS/ so I converted the traitional table in this
    /// file manually, It can also be found here: http://www.unicode.org/Public/MAPPINGS/OBSOLETE/EASTASIA/OTHER/JIS0208.TXT
    /// </summary>
    public sealed partial class CharacterSetLoaderJapaneseJISX0208 : CharacterSetLoaderDoubleByte
    {
        #region constructor

        /// <summary>
        /// The empty body still chains to the parameterless constructor of
        /// CharacterSetLoaderDoubleByte, so whatever that base sets up runs first. This part of the
        /// class adds no table entries at construction; its entries go in only when add7 runs
        /// against a converter.
        /// </summary>
        public CharacterSetLoaderJapaneseJISX0208()
        {
        }

        #endregion

        #region implement CharacterSetLoaderDoubleByte
        /// <summary>
        /// Adds 382 code-to-character entries to c as straight-line calls, with no loop or branch,
        /// so the method reads as a data table. In each call the first argument is the lead byte,
        /// the second the trail byte and the third the character. Both bytes stay inside 0x21 to
        /// 0x7e, the 94-value range JIS X 0208 uses for each byte. A row number in the standard is
        /// the lead byte minus 0x20, so 0x70 is row 80 and 0x74 is row 84. Nothing here checks c;
        /// it is passed unchanged to every call.
        /// </summary>
        private void add7(CharacterConverter c)
        {
            // Row 0x70 starts at cell byte 0x21, which is cell 1 of row 80 (0x21 - 0x20 = 1). The
            // cell bytes then climb by exactly one per line up to 0x7e, which is cell 94, with no
            // gaps or repeats.
            AddCharacter(0x70, 0x21, '陝', c);
	        // Each third argument is a C# char literal, so every character in this table is a
	        // single UTF-16 code unit. A character outside the Basic Multilingual Plane could not
	        // be entered in this form and would need a different overload or representation.
	        AddCharacter(0x70, 0x22, '陟', c);
	        AddCharacter(0x70, 0x23, '陦', c);
	        AddCharacter(0x70, 0x24, '陲', c);
	        AddCharacter(0x70, 0x25, '陬', c);
	        AddCharacter(0x70, 0x26, '隍', c);
	        AddCharacter(0x70, 0x27, '隘', c);
	        AddCharacter(0x70, 0x28, '隕', c);
	        AddCharacter(0x70, 0x29, '隗', c);
	        AddCharacter(0x70, 0x2a, '險', c);
	        AddCharacter(0x70, 0x2b, '隧', c);
	        AddCharacter(0x70, 0x2c, '隱', c);
	        AddCharacter(0x70, 0x2d, '隲', c);
	        AddCharacter(0x70, 0x2e, '隰', c);
	        AddCharacter(0x70, 0x2f, '隴', c);
	        AddCharacter(0x70, 0x30, '隶', c);
	        AddCharacter(0x70, 0x31, '隸', c);
	        AddCharacter(0x70, 0x32, '隹', c);
	        AddCharacter(0x70, 0x33, '雎', c);
	        AddCharacter(0x70, 0x34, '雋', c);
	        AddCharacter(0x70, 0x35, '雉', c);
	        AddCharacter(0x70, 0x36, '雍', c);
	        AddCharacter(0x70, 0x37, '襍', c);
	        AddCharacter(0x70, 0x38, '雜', c);
	        AddCharacter(0x70, 0x39, '霍', c);
	        AddCharacter(0x70, 0x3a, '雕', c);
	        AddCharacter(0x70, 0x3b, '雹', c);
	        AddCharacter(0x70, 0x3c, '霄', c);
	        AddCharacter(0x70, 0x3d, '霆', c);
	        AddCharacter(0x70, 0x3e, '霈', c);
	        AddCharacter(0x70, 0x3f, '霓', c);
	        AddCharacter(0x70, 0x40, '霎', c);
	        AddCharacter(0x70, 0x41, '霑', c);
	        AddCharacter(0x70, 0x42, '霏', c);
	        AddCharacter(0x70, 0x43, '霖', c);
	        AddCharacter(0x70, 0x44, '霙', c);
	        AddCharacter(0x70, 0x45, '霤', c);
	        AddCharacter(0x70, 0x46, '霪', c);
	        AddCharacter(0x70, 0x47, '霰', c);
	        AddCharacter(0x70, 0x48, '霹', c);
	        AddCharacter(0x70, 0x49, '霽', c);
	        AddCharacter(0x70, 0x4a, '霾', c);
	        AddCharacter(0x70, 0x4b, '靄', c);
	        AddCharacter(0x70, 0x4c, '靆', c);
	        AddCharacter(0x70, 0x4d, '靈', c);
	        AddCharacter(0x70, 0x4e, '靂', c);
	        AddCharacter(0x70, 0x4f, '靉', c);
	        AddCharacter(0x70, 0x50, '靜', c);
	        AddCharacter(0x70, 0x51, '靠', c);
	        AddCharacter(0x70, 0x52, '靤', c);
	        AddCharacter(0x70, 0x53, '靦', c);
	        AddCharacter(0x70, 0x54, '靨', c);
	        AddCharacter(0x70, 0x55, '勒', c);
	        AddCharacter(0x70, 0x56, '靫', c);
	        AddCharacter(0x70, 0x57, '靱', c);
	        AddCharacter(0x70, 0x58, '靹', c);
	        AddCharacter(0x70, 0x59, '鞅', c);
	        AddCharacter(0x70, 0x5a, '靼', c);
	        AddCharacter(0x70, 0x5b, '鞁', c);
	        AddCharacter(0x70, 0x5c, '靺', c);
	        AddCharacter(0x70, 0x5d, '鞆', c);
	        AddCharacter(0x70, 0x5e, '鞋', c);
	        AddCharacter(0x70, 0x5f, '鞏', c);
	        AddCharacter(0x70, 0x60, '鞐', c);
	        AddCharacter(0x70, 0x61, '鞜', c);
	        AddCharacter(0x70, 0x62, '鞨', c);
	        AddCharacter(0x70, 0x63, '鞦', c);
	        AddCharacter(0x70, 0x64, '鞣', c);
	        AddCharacter(0x70, 0x65, '鞳', c);
	        AddCharacter(0x70, 0x66, '鞴', c);
	        AddCharacter(0x70, 0x67, '韃', c);
	        AddCharacter(0x70, 0x68, '韆', c);
	        AddCharacter(0x70, 0x69, '韈', c);
	        AddCharacter(0x70, 0x6a, '韋', c);
	        AddCharacter(0x70, 0x6b, '韜', c);
	        AddCharacter(0x70, 0x6c, '韭', c);
	        AddCharacter(0x70, 0x6d, '齏', c);
	        AddCharacter(0x70, 0x6e, '韲', c);
	        AddCharacter(0x70, 0x6f, '竟', c);
	        // Here the row and cell bytes are equal, so only argument position gives each byte its
	        // meaning. In general, swapping the two would file a character under another code:
	        // 0x70, 0x21 swapped becomes 0x21, 0x70, which is row 1, cell 80.
	        AddCharacter(0x70, 0x70, '韶', c);
	        AddCharacter(0x70, 0x71, '韵', c);
	        AddCharacter(0x70, 0x72, '頏', c);
	        AddCharacter(0x70, 0x73, '頌', c);
	        AddCharacter(0x70, 0x74, '頸', c);
	        AddCharacter(0x70, 0x75, '頤', c);
	        AddCharacter(0x70, 0x76, '頡', c);
	        AddCharacter(0x70, 0x77, '頷', c);
	        AddCharacter(0x70, 0x78, '頽', c);
	        AddCharacter(0x70, 0x79, '顆', c);
	        AddCharacter(0x70, 0x7a, '顏', c);
	        AddCharacter(0x70, 0x7b, '顋', c);
	        AddCharacter(0x70, 0x7c, '顫', c);
	        AddCharacter(0x70, 0x7d, '顯', c);
	        // Cell 0x7e is the last valid trail byte, so row 0x70 ends here after 0x7e - 0x21 + 1
	        // = 94 entries. The next line raises the lead byte to 0x71 and restarts the cell byte
	        // at 0x21.
	        AddCharacter(0x70, 0x7e, '顰', c);
	        // Row 0x71, row 81 in the standard, is again full: 94 entries with cell bytes 0x21
	        // through 0x7e in ascending order, the same layout as row 0x70.
	        AddCharacter(0x71, 0x21, '顱', c);
	        AddCharacter(0x71, 0x22, '顴', c);
	        AddCharacter(0x71, 0x23, '顳', c);
	        AddCharacter(0x71, 0x24, '颪', c);
	        AddCharacter(0x71, 0x25, '颯', c);
	        AddCharacter(0x71, 0x26, '颱', c);
	        AddCharacter(0x71, 0x27, '颶', c);
	        AddCharacter(0x71, 0x28, '飄', c);
	        AddCharacter(0x71, 0x29, '飃', c);
	        AddCharacter(0x71, 0x2a, '飆', c);
	        AddCharacter(0x71, 0x2b, '飩', c);
	        AddCharacter(0x71, 0x2c, '飫', c);
	        AddCharacter(0x71, 0x2d, '餃', c);
	        AddCharacter(0x71, 0x2e, '餉', c);
	        AddCharacter(0x71, 0x2f, '餒', c);
	        AddCharacter(0x71, 0x30, '餔', c);
	        AddCharacter(0x71, 0x31, '餘', c);
	        AddCharacter(0x71, 0x32, '餡', c);
	        AddCharacter(0x71, 0x33, '餝', c);
	        AddCharacter(0x71, 0x34, '餞', c);
	        AddCharacter(0x71, 0x35, '餤', c);
	        AddCharacter(0x71, 0x36, '餠', c);
	        AddCharacter(0x71, 0x37, '餬', c);
	        AddCharacter(0x71, 0x38, '餮', c);
	        AddCharacter(0x71, 0x39, '餽', c);
	        AddCharacter(0x71, 0x3a, '餾', c);
	        AddCharacter(0x71, 0x3b, '饂', c);
	        AddCharacter(0x71, 0x3c, '饉', c);
	        AddCharacter(0x71, 0x3d, '饅', c);
	        AddCharacter(0x71, 0x3e, '饐', c);
	        AddCharacter(0x71, 0x3f, '饋', c);
	        AddCharacter(0x71, 0x40, '饑', c);
	        AddCharacter(0x71, 0x41, '饒', c);
	        AddCharacter(0x71, 0x42, '饌', c);
	        AddCharacter(0x71, 0x43, '饕', c);
	        AddCharacter(0x71, 0x44, '馗', c);
	        AddCharacter(0x71, 0x45, '馘', c);
	        AddCharacter(0x71, 0x46, '馥', c);
	        AddCharacter(0x71, 0x47, '馭', c);
	        AddCharacter(0x71, 0x48, '馮', c);
	        AddCharacter(0x71, 0x49, '馼', c);
	        AddCharacter(0x71, 0x4a, '駟', c);
	        AddCharacter(0x71, 0x4b, '駛', c);
	        AddCharacter(0x71, 0x4c, '駝', c);
	        AddCharacter(0x71, 0x4d, '駘', c);
	        AddCharacter(0x71, 0x4e, '駑', c);
	        AddCharacter(0x71, 0x4f, '駭', c);
	        AddCharacter(0x71, 0x50, '駮', c);
	        AddCharacter(0x71, 0x51, '駱', c);
	        AddCharacter(0x71, 0x52, '駲', c);
	        AddCharacter(0x71, 0x53, '駻', c);
	        AddCharacter(0x71, 0x54, '駸', c);
	        AddCharacter(0x71, 0x55, '騁', c);
	        AddCharacter(0x71, 0x56, '騏', c);
	        AddCharacter(0x71, 0x57, '騅', c);
	        AddCharacter(0x71, 0x58, '駢', c);
	        AddCharacter(0x71, 0x59, '騙', c);
	        AddCharacter(0x71, 0x5a, '騫', c);
	        AddCharacter(0x71, 0x5b, '騷', c);
	        AddCharacter(0x71, 0x5c, '驅', c);
	        AddCharacter(0x71, 0x5d, '驂', c);
	        AddCharacter(0x71, 0x5e, '驀', c);
	        AddCharacter(0x71, 0x5f, '驃', c);
	        AddCharacter(0x71, 0x60, '騾', c);
	        AddCharacter(0x71, 0x61, '驕', c);
	        AddCharacter(0x71, 0x62, '驍', c);
	        AddCharacter(0x71, 0x63, '驛', c);
	        AddCharacter(0x71, 0x64, '驗', c);
	        AddCharacter(0x71, 0x65, '驟', c);
	        AddCharacter(0x71, 0x66, '驢', c);
	        AddCharacter(0x71, 0x67, '驥', c);
	        AddCharacter(0x71, 0x68, '驤', c);
	        AddCharacter(0x71, 0x69, '驩', c);
	        AddCharacter(0x71, 0x6a, '驫', c);
	        AddCharacter(0x71, 0x6b, '驪', c);
	        AddCharacter(0x71, 0x6c, '骭', c);
	        AddCharacter(0x71, 0x6d, '骰', c);
	        AddCharacter(0x71, 0x6e, '骼', c);
	        AddCharacter(0x71, 0x6f, '髀', c);
	        AddCharacter(0x71, 0x70, '髏', c);
	        AddCharacter(0x71, 0x71, '髑', c);
	        AddCharacter(0x71, 0x72, '髓', c);
	        AddCharacter(0x71, 0x73, '體', c);
	        AddCharacter(0x71, 0x74, '髞', c);
	        AddCharacter(0x71, 0x75, '髟', c);
	        AddCharacter(0x71, 0x76, '髢', c);
	        AddCharacter(0x71, 0x77, '髣', c);
	        AddCharacter(0x71, 0x78, '髦', c);
	        AddCharacter(0x71, 0x79, '髯', c);
	        AddCharacter(0x71, 0x7a, '髫', c);
	        AddCharacter(0x71, 0x7b, '髮', c);
	        AddCharacter(0x71, 0x7c, '髴', c);
	        AddCharacter(0x71, 0x7d, '髱', c);
	        AddCharacter(0x71, 0x7e, '髷', c);
	        // Row 0x72, row 82, follows the same full 94-cell pattern. Each pair appears once, so
	        // no code is given two characters within this method.
	        AddCharacter(0x72, 0x21, '髻', c);
	        AddCharacter(0x72, 0x22, '鬆', c);
	        AddCharacter(0x72, 0x23, '鬘', c);
	        AddCharacter(0x72, 0x24, '鬚', c);
	        AddCharacter(0x72, 0x25, '鬟', c);
	        AddCharacter(0x72, 0x26, '鬢', c);
	        AddCharacter(0x72, 0x27, '鬣', c);
	        AddCharacter(0x72, 0x28, '鬥', c);
	        AddCharacter(0x72, 0x29, '鬧', c);
	        AddCharacter(0x72, 0x2a, '鬨', c);
	        AddCharacter(0x72, 0x2b, '鬩', c);
	        AddCharacter(0x72, 0x2c, '鬪', c);
	        AddCharacter(0x72, 0x2d, '鬮', c);
	        AddCharacter(0x72, 0x2e, '鬯', c);
	        AddCharacter(0x72, 0x2f, '鬲', c);
	        AddCharacter(0x72, 0x30, '魄', c);
	        AddCharacter(0x72, 0x31, '魃', c);
	        AddCharacter(0x72, 0x32, '魏', c);
	        AddCharacter(0x72, 0x33, '魍', c);
	        AddCharacter(0x72, 0x34, '魎', c);
	        AddCharacter(0x72, 0x35, '魑', c);
	        AddCharacter(0x72, 0x36, '魘', c);
	        AddCharacter(0x72, 0x37, '魴', c);
	        AddCharacter(0x72, 0x38, '鮓', c);
	        AddCharacter(0x72, 0x39, '鮃', c);
	        AddCharacter(0x72, 0x3a, '鮑', c);
	        AddCharacter(0x72, 0x3b, '鮖', c);
	        AddCharacter(0x72, 0x3c, '鮗', c);
	        AddCharacter(0x72, 0x3d, '鮟', c);
	        AddCharacter(0x72, 0x3e, '鮠', c);
	        AddCharacter(0x72, 0x3f, '鮨', c);
	        AddCharacter(0x72, 0x40, '鮴', c);
	        AddCharacter(0x72, 0x41, '鯀', c);
	        AddCharacter(0x72, 0x42, '鯊', c);
	        // Entries are ordered by byte pair, not by character. '鮹' at 0x72, 0x43 comes after
	        // '鯀' and '鯊' even though its code point is lower. A new entry belongs at the position
	        // of its byte pair, not its character.
	        AddCharacter(0x72, 0x43, '鮹', c);
	        AddCharacter(0x72, 0x44, '鯆', c);
	        AddCharacter(0x72, 0x45, '鯏', c);
	        AddCharacter(0x72, 0x46, '鯑', c);
	        AddCharacter(0x72, 0x47, '鯒', c);
	        AddCharacter(0x72, 0x48, '鯣', c);
	        AddCharacter(0x72, 0x49, '鯢', c);
	        AddCharacter(0x72, 0x4a, '鯤', c);
	        AddCharacter(0x72, 0x4b, '鯔', c);
	        AddCharacter(0x72, 0x4c, '鯡', c);
	        AddCharacter(0x72, 0x4d, '鰺', c);
	        AddCharacter(0x72, 0x4e, '鯲', c);
	        AddCharacter(0x72, 0x4f, '鯱', c);
	        AddCharacter(0x72, 0x50, '鯰', c);
	        AddCharacter(0x72, 0x51, '鰕', c);
	        AddCharacter(0x72, 0x52, '鰔', c);
	        AddCharacter(0x72, 0x53, '鰉', c);
	        AddCharacter(0x72, 0x54, '鰓', c);
	        AddCharacter(0x72, 0x55, '鰌', c);
	        AddCharacter(0x72, 0x56, '鰆', c);
	        AddCharacter(0x72, 0x57, '鰈', c);
	        AddCharacter(0x72, 0x58, '鰒', c);
	        AddCharacter(0x72, 0x59, '鰊', c);
	        AddCharacter(0x72, 0x5a, '鰄', c);
	        AddCharacter(0x72, 0x5b, '鰮', c);
	        AddCharacter(0x72, 0x5c, '鰛', c);
	        AddCharacter(0x72, 0x5d, '鰥', c);
	        AddCharacter(0x72, 0x5e, '鰤', c);
	        AddCharacter(0x72, 0x5f, '鰡', c);
	        AddCharacter(0x72, 0x60, '鰰', c);
	        AddCharacter(0x72, 0x61, '鱇', c);
	        AddCharacter(0x72, 0x62, '鰲', c);
	        AddCharacter(0x72, 0x63, '鱆', c);
	        AddCharacter(0x72, 0x64, '鰾', c);
	        AddCharacter(0x72, 0x65, '鱚', c);
	        AddCharacter(0x72, 0x66, '鱠', c);
	        AddCharacter(0x72, 0x67, '鱧', c);
	        AddCharacter(0x72, 0x68, '鱶', c);
	        AddCharacter(0x72, 0x69, '鱸', c);
	        AddCharacter(0x72, 0x6a, '鳧', c);
	        AddCharacter(0x72, 0x6b, '鳬', c);
	        AddCharacter(0x72, 0x6c, '鳰', c);
	        AddCharacter(0x72, 0x6d, '鴉', c);
	        AddCharacter(0x72, 0x6e, '鴈', c);
	        AddCharacter(0x72, 0x6f, '鳫', c);
	        AddCharacter(0x72, 0x70, '鴃', c);
	        AddCharacter(0x72, 0x71, '鴆', c);
	        AddCharacter(0x72, 0x72, '鴪', c);
	        AddCharacter(0x72, 0x73, '鴦', c);
	        AddCharacter(0x72, 0x74, '鶯', c);
	        AddCharacter(0x72, 0x75, '鴣', c);
	        AddCharacter(0x72, 0x76, '鴟', c);
	        AddCharacter(0x72, 0x77, '鵄', c);
	        AddCharacter(0x72, 0x78, '鴕', c);
	        AddCharacter(0x72, 0x79, '鴒', c);
	        AddCharacter(0x72, 0x7a, '鵁', c);
	        AddCharacter(0x72, 0x7b, '鴿', c);
	        AddCharacter(0x72, 0x7c, '鴾', c);
	        AddCharacter(0x72, 0x7d, '鵆', c);
	        AddCharacter(0x72, 0x7e, '鵈', c);
	        // Row 0x73, row 83, is the last full row. Its first entry, 0x73, 0x21, is row 83 cell
	        // 1, and the cells again run through 0x7e.
	        AddCharacter(0x73, 0x21, '鵝', c);
	        AddCharacter(0x73, 0x22, '鵞', c);
	        AddCharacter(0x73, 0x23, '鵤', c);
	        AddCharacter(0x73, 0x24, '鵑', c);
	        AddCharacter(0x73, 0x25, '鵐', c);
	        AddCharacter(0x73, 0x26, '鵙', c);
	        AddCharacter(0x73, 0x27, '鵲', c);
	        AddCharacter(0x73, 0x28, '鶉', c);
	        AddCharacter(0x73, 0x29, '鶇', c);
	        AddCharacter(0x73, 0x2a, '鶫', c);
	        AddCharacter(0x73, 0x2b, '鵯', c);
	        AddCharacter(0x73, 0x2c, '鵺', c);
	        AddCharacter(0x73, 0x2d, '鶚', c);
	        AddCharacter(0x73, 0x2e, '鶤', c);
	        AddCharacter(0x73, 0x2f, '鶩', c);
	        AddCharacter(0x73, 0x30, '鶲', c);
	        AddCharacter(0x73, 0x31, '鷄', c);
	        AddCharacter(0x73, 0x32, '鷁', c);
	        AddCharacter(0x73, 0x33, '鶻', c);
	        AddCharacter(0x73, 0x34, '鶸', c);
	        AddCharacter(0x73, 0x35, '鶺', c);
	        AddCharacter(0x73, 0x36, '鷆', c);
	        AddCharacter(0x73, 0x37, '鷏', c);
	        AddCharacter(0x73, 0x38, '鷂', c);
	        AddCharacter(0x73, 0x39, '鷙', c);
	        AddCharacter(0x73, 0x3a, '鷓', c);
	        AddCharacter(0x73, 0x3b, '鷸', c);
	        AddCharacter(0x73, 0x3c, '鷦', c);
	        AddCharacter(0x73, 0x3d, '鷭', c);
	        AddCharacter(0x73, 0x3e, '鷯', c);
	        AddCharacter(0x73, 0x3f, '鷽', c);
	        AddCharacter(0x73, 0x40, '鸚', c);
	        AddCharacter(0x73, 0x41, '鸛', c);
	        AddCharacter(0x73, 0x42, '鸞', c);
	        AddCharacter(0x73, 0x43, '鹵', c);
	        AddCharacter(0x73, 0x44, '鹹', c);
	        AddCharacter(0x73, 0x45, '鹽', c);
	        AddCharacter(0x73, 0x46, '麁', c);
	        AddCharacter(0x73, 0x47, '麈', c);
	        AddCharacter(0x73, 0x48, '麋', c);
	        AddCharacter(0x73, 0x49, '麌', c);
	        AddCharacter(0x73, 0x4a, '麒', c);
	        AddCharacter(0x73, 0x4b, '麕', c);
	        AddCharacter(0x73, 0x4c, '麑', c);
	        AddCharacter(0x73, 0x4d, '麝', c);
	        AddCharacter(0x73, 0x4e, '麥', c);
	        AddCharacter(0x73, 0x4f, '麩', c);
	        AddCharacter(0x73, 0x50, '麸', c);
	        AddCharacter(0x73, 0x51, '麪', c);
	        AddCharacter(0x73, 0x52, '麭', c);
	        AddCharacter(0x73, 0x53, '靡', c);
	        AddCharacter(0x73, 0x54, '黌', c);
	        AddCharacter(0x73, 0x55, '黎', c);
	        AddCharacter(0x73, 0x56, '黏', c);
	        AddCharacter(0x73, 0x57, '黐', c);
	        AddCharacter(0x73, 0x58, '黔', c);
	        AddCharacter(0x73, 0x59, '黜', c);
	        AddCharacter(0x73, 0x5a, '點', c);
	        AddCharacter(0x73, 0x5b, '黝', c);
	        AddCharacter(0x73, 0x5c, '黠', c);
	        AddCharacter(0x73, 0x5d, '黥', c);
	        AddCharacter(0x73, 0x5e, '黨', c);
	        AddCharacter(0x73, 0x5f, '黯', c);
	        AddCharacter(0x73, 0x60, '黴', c);
	        AddCharacter(0x73, 0x61, '黶', c);
	        AddCharacter(0x73, 0x62, '黷', c);
	        AddCharacter(0x73, 0x63, '黹', c);
	        AddCharacter(0x73, 0x64, '黻', c);
	        AddCharacter(0x73, 0x65, '黼', c);
	        AddCharacter(0x73, 0x66, '黽', c);
	        AddCharacter(0x73, 0x67, '鼇', c);
	        AddCharacter(0x73, 0x68, '鼈', c);
	        AddCharacter(0x73, 0x69, '皷', c);
	        AddCharacter(0x73, 0x6a, '鼕', c);
	        AddCharacter(0x73, 0x6b, '鼡', c);
	        AddCharacter(0x73, 0x6c, '鼬', c);
	        AddCharacter(0x73, 0x6d, '鼾', c);
	        AddCharacter(0x73, 0x6e, '齊', c);
	        AddCharacter(0x73, 0x6f, '齒', c);
	        AddCharacter(0x73, 0x70, '齔', c);
	        AddCharacter(0x73, 0x71, '齣', c);
	        AddCharacter(0x73, 0x72, '齟', c);
	        AddCharacter(0x73, 0x73, '齠', c);
	        AddCharacter(0x73, 0x74, '齡', c);
	        AddCharacter(0x73, 0x75, '齦', c);
	        AddCharacter(0x73, 0x76, '齧', c);
	        AddCharacter(0x73, 0x77, '齬', c);
	        AddCharacter(0x73, 0x78, '齪', c);
	        AddCharacter(0x73, 0x79, '齷', c);
	        AddCharacter(0x73, 0x7a, '齲', c);
	        AddCharacter(0x73, 0x7b, '齶', c);
	        AddCharacter(0x73, 0x7c, '龕', c);
	        AddCharacter(0x73, 0x7d, '龜', c);
	        // The pair 0x73, 0x7e closes the fourth full row, so 4 × 94 = 376 entries have been
	        // added at this point.
	        AddCharacter(0x73, 0x7e, '龠', c);
	        // Row 0x74, row 84, gets only six entries, cells 0x21 to 0x26. This method adds
	        // nothing for cells 0x27 through 0x7e of this row, and nothing for any lead byte above
	        // 0x74.
	        AddCharacter(0x74, 0x21, '堯', c);
	        AddCharacter(0x74, 0x22, '槇', c);
	        AddCharacter(0x74, 0x23, '遙', c);
	        AddCharacter(0x74, 0x24, '瑤', c);
	        AddCharacter(0x74, 0x25, '凜', c);
	        // This is the final entry, at row 84 cell 6 (0x26 - 0x20 = 6), which brings the total
	        // to 376 + 6 = 382 calls. The method then returns with no further work. Another code
	        // in this range would go in as one more call of the same shape, with the lead byte
	        // first and the cell byte second, placed in byte order.
	        AddCharacter(0x74, 0x26, '熙', c);
        }
        #endregion
    }
}

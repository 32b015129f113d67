namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
    #region Character set loader

    /// <summary>
    /// Character set loader for ISO-IR 6 and 100
    /// </summary>
    public sealed class CharacterSetLoaderLatinAlphabetNo1 : CharacterSetLoaderSingleByte
    {
        #region Methods (1)

        /// <summary>
        /// Fills the converter's tables for the Latin-1 set. Only the printable ranges 0x20-0x7E
        /// and 0xA0-0xFF are registered here. Bytes 0x00-0x1F, 0x7F and 0x80-0x9F get no entry from
        /// this method, so any handling of control bytes has to come from elsewhere in the
        /// converter. In this table every byte equals its Unicode code point: for example, byte
        /// 0xE9 maps to U+00E9 'é'. That makes a typo in a character literal easy to spot by
        /// comparing the two numbers.
        /// </summary>
        protected internal override void BuildTables(CharacterConverter c)
        {
            #region Standard

            // Blank
            AddCharacter(0x20, ' ', c); // SPACE
            // Punctuation 1
            AddCharacter(0x21, '!', c); // EXCLAMATION MARK
            // The double quote is escaped only for the C# literal. The stored value is the single
            // character U+0022, matching byte 0x22.
            AddCharacter(0x22, '\"', c); // QUOTATION MARK
            AddCharacter(0x23, '#', c); // NUMBER SIGN
            AddCharacter(0x24, '$', c); // DOLLAR SIGN
            AddCharacter(0x25, '%', c); // PERCENT SIGN
            AddCharacter(0x26, '&', c); // AMPERSAND
            // The apostrophe must be escaped inside a char literal. Without the backslash this
            // line would not compile.
            AddCharacter(0x27, '\'', c); // APOSTROPHE
            AddCharacter(0x28, '(', c); // LEFT PARENTHESIS
            AddCharacter(0x29, ')', c); // RIGHT PARENTHESIS
            AddCharacter(0x2a, '*', c); // ASTERISK
            AddCharacter(0x2b, '+', c); // PLUS SIGN
            AddCharacter(0x2c, ',', c); // COMMA
            AddCharacter(0x2d, '-', c); // HYPHEN-MINUS
            AddCharacter(0x2e, '.', c); // FULL STOP
            AddCharacter(0x2f, '/', c); // SOLIDUS
            // Digits
            AddCharacter(0x30, '0', c); // DIGIT ZERO
            AddCharacter(0x31, '1', c); // DIGIT ONE
            AddCharacter(0x32, '2', c); // DIGIT TWO
            AddCharacter(0x33, '3', c); // DIGIT THREE
            AddCharacter(0x34, '4', c); // DIGIT FOUR
            AddCharacter(0x35, '5', c); // DIGIT FIVE
            AddCharacter(0x36, '6', c); // DIGIT SIX
            AddCharacter(0x37, '7', c); // DIGIT SEVEN
            AddCharacter(0x38, '8', c); // DIGIT EIGHT
            AddCharacter(0x39, '9', c); // DIGIT NINE
            // Punctuation 2
            AddCharacter(0x3a, ':', c); // COLON
            AddCharacter(0x3b, ';', c); // SEMI-COLON
            AddCharacter(0x3c, '<', c); // LESS-THAN SIGN
            AddCharacter(0x3d, '=', c); // EQUALS SIGN
            AddCharacter(0x3e, '>', c); // GREATER-THAN SIGN
            AddCharacter(0x3f, '?', c); // QUESTION MARK
            AddCharacter(0x40, '@', c); // COMMERCIAL AT
            // Uppercase
            AddCharacter(0x41, 'A', c); // LATIN CAPITAL LETTER A
            AddCharacter(0x42, 'B', c); // LATIN CAPITAL LETTER B
            AddCharacter(0x43, 'C', c); // LATIN CAPITAL LETTER C
            AddCharacter(0x44, 'D', c); // LATIN CAPITAL LETTER D
            AddCharacter(0x45, 'E', c); // LATIN CAPITAL LETTER E
            AddCharacter(0x46, 'F', c); // LATIN CAPITAL LETTER F
            AddCharacter(0x47, 'G', c); // LATIN CAPITAL LETTER G
            AddCharacter(0x48, 'H', c); // LATIN CAPITAL LETTER H
            AddCharacter(0x49, 'I', c); // LATIN CAPITAL LETTER I
            AddCharacter(0x4a, 'J', c); // LATIN CAPITAL LETTER J
            AddCharacter(0x4b, 'K', c); // LATIN CAPITAL LETTER K
            AddCharacter(0x4c, 'L', c); // LATIN CAPITAL LETTER L
            AddCharacter(0x4d, 'M', c); // LATIN CAPITAL LETTER M
            AddCharacter(0x4e, 'N', c); // LATIN CAPITAL LETTER N
            AddCharacter(0x4f, 'O', c); // LATIN CAPITAL LETTER O
            AddCharacter(0x50, 'P', c); // LATIN CAPITAL LETTER P
            AddCharacter(0x51, 'Q', c); // LATIN CAPITAL LETTER Q
            AddCharacter(0x52, 'R', c); // LATIN CAPITAL LETTER R
            AddCharacter(0x53, 'S', c); // LATIN CAPITAL LETTER S
            AddCharacter(0x54, 'T', c); // LATIN CAPITAL LETTER T
            AddCharacter(0x55, 'U', c); // LATIN CAPITAL LETTER U
            AddCharacter(0x56, 'V', c); // LATIN CAPITAL LETTER V
            AddCharacter(0x57, 'W', c); // LATIN CAPITAL LETTER W
            AddCharacter(0x58, 'X', c); // LATIN CAPITAL LETTER X
            AddCharacter(0x59, 'Y', c); // LATIN CAPITAL LETTER Y
            AddCharacter(0x5a, 'Z', c); // LATIN CAPITAL LETTER Z 
            // Punctuation 3
            AddCharacter(0x5b, '[', c); // LEFT SQUARE BRACKET
            // '\\' is one backslash character, U+005C. Keep the escape, because a lone backslash
            // would open an escape sequence inside the literal.
            AddCharacter(0x5c, '\\', c); // REVERSE SOLIDUS
            AddCharacter(0x5d, ']', c); // RIGHT SQUARE BRACKET
            AddCharacter(0x5e, '^', c); // CIRCUMFLEX ACCENT
            AddCharacter(0x5f, '_', c); // LOW LINE
            AddCharacter(0x60, '`', c); // GRAVE ACCENT
            // Lowercase
            AddCharacter(0x61, 'a', c); // LATIN SMALL LETTER A
            AddCharacter(0x62, 'b', c); // LATIN SMALL LETTER B
            AddCharacter(0x63, 'c', c); // LATIN SMALL LETTER C
            AddCharacter(0x64, 'd', c); // LATIN SMALL LETTER D
            AddCharacter(0x65, 'e', c); // LATIN SMALL LETTER E
            AddCharacter(0x66, 'f', c); // LATIN SMALL LETTER F
            AddCharacter(0x67, 'g', c); // LATIN SMALL LETTER G
            AddCharacter(0x68, 'h', c); // LATIN SMALL LETTER H
            AddCharacter(0x69, 'i', c); // LATIN SMALL LETTER I
            AddCharacter(0x6a, 'j', c); // LATIN SMALL LETTER J
            AddCharacter(0x6b, 'k', c); // LATIN SMALL LETTER K
            AddCharacter(0x6c, 'l', c); // LATIN SMALL LETTER L
            AddCharacter(0x6d, 'm', c); // LATIN SMALL LETTER M
            AddCharacter(0x6e, 'n', c); // LATIN SMALL LETTER N
            AddCharacter(0x6f, 'o', c); // LATIN SMALL LETTER O
            AddCharacter(0x70, 'p', c); // LATIN SMALL LETTER P
            AddCharacter(0x71, 'q', c); // LATIN SMALL LETTER Q
            AddCharacter(0x72, 'r', c); // LATIN SMALL LETTER R
            AddCharacter(0x73, 's', c); // LATIN SMALL LETTER S
            AddCharacter(0x74, 't', c); // LATIN SMALL LETTER T
            AddCharacter(0x75, 'u', c); // LATIN SMALL LETTER U
            AddCharacter(0x76, 'v', c); // LATIN SMALL LETTER V
            AddCharacter(0x77, 'w', c); // LATIN SMALL LETTER W
            AddCharacter(0x78, 'x', c); // LATIN SMALL LETTER X
            AddCharacter(0x79, 'y', c); // LATIN SMALL LETTER Y
            AddCharacter(0x7a, 'z', c); // LATIN SMALL LETTER Z
            // Punctuation 4
            AddCharacter(0x7b, '{', c); // LEFT CURLY BRACKET
            AddCharacter(0x7c, '|', c); // VERTICAL LINE
            AddCharacter(0x7d, '}', c); // RIGHT CURLY BRACKET
            AddCharacter(0x7e, '~', c); // TILDE
            // Supplementary items
            AddCharacter(0xa0, '\u00a0', c); // NO-BREAKING SPACE
            AddCharacter(0xa1, '¡', c); // INVERTED EXCLAMATION MARK
            AddCharacter(0xa2, '¢', c); // CENT SIGN
            AddCharacter(0xa3, '£', c); // POUND SIGN
            AddCharacter(0xa4, '¤', c); // CURRENCY SIGN
            AddCharacter(0xa5, '¥', c); // YEN SIGN
            AddCharacter(0xa6, '¦', c); // BROKEN BAR
            AddCharacter(0xa7, '§', c); // SECTION SIGN
            AddCharacter(0xa8, '¨', c); // DIAERESIS
            AddCharacter(0xa9, '©', c); // COPYRIGHT SIGN
            AddCharacter(0xaa, 'ª', c); // FEMININE ORDINAL INDICATOR
            AddCharacter(0xab, '«', c); // LEFT-POINTING DOUBLE ANGLE QUOTATION MARK
            AddCharacter(0xac, '¬', c); // NOT SIGN
            // The soft hyphen is written as an escape because it is invisible in source. A literal
            // character here would be easy to delete or mistype unseen. The same applies to the
            // no-break space at 0xA0.
            AddCharacter(0xad, '\u00ad', c); // SOFT HYPHEN
            AddCharacter(0xae, '®', c); // REGISTERED SIGN
            AddCharacter(0xaf, '¯', c); // MACRON
            AddCharacter(0xb0, '°', c); // DEGREE SIGN
            AddCharacter(0xb1, '±', c); // PLUS-MINUS SIGN
            AddCharacter(0xb2, '²', c); // SUPERSCRIPT TWO
            AddCharacter(0xb3, '³', c); // SUPERSCRIPT THREE
            AddCharacter(0xb4, '´', c); // ACUTE ACCENT
            AddCharacter(0xb5, 'µ', c); // MICRO SIGN
            AddCharacter(0xb6, '¶', c); // PILCROW SIGN
            AddCharacter(0xb7, '·', c); // MIDDLE DOT
            AddCharacter(0xb8, '¸', c); // CEDILLA
            AddCharacter(0xb9, '¹', c); // SUPERSCRIPT ONE
            AddCharacter(0xba, 'º', c); // MASCULINE ORDINAL INDICATOR
            AddCharacter(0xbb, '»', c); // RIGHT-POINTING DOUBLE ANGLE QUOTATION MARK
            AddCharacter(0xbc, '¼', c); // VULGAR FRACTION ONE QUARTER
            AddCharacter(0xbd, '½', c); // VULGAR FRACTION ONE HALF
            AddCharacter(0xbe, '¾', c); // VULGAR FRACTION THREE QUARTERS
            AddCharacter(0xbf, '¿', c); // INVERTED QUESTION MARK
            // From 0xC0 upward the letters follow the Unicode Latin-1 block one for one.
            // Reordering or skipping a line would shift nothing else, because each call names its
            // own byte. Still, every byte from 0xA0 to 0xFF should stay present exactly once.
            AddCharacter(0xc0, 'À', c); // LATIN CAPITAL LETTER A WITH GRAVE
            AddCharacter(0xc1, 'Á', c); // LATIN CAPITAL LETTER A WITH ACUTE
            AddCharacter(0xc2, 'Â', c); // LATIN CAPITAL LETTER A WITH CIRCUMFLEX
            AddCharacter(0xc3, 'Ã', c); // LATIN CAPITAL LETTER A WITH TILDE
            AddCharacter(0xc4, 'Ä', c); // LATIN CAPITAL LETTER A WITH DIAERESIS
            AddCharacter(0xc5, 'Å', c); // LATIN CAPITAL LETTER A WITH RING ABOVE
            AddCharacter(0xc6, 'Æ', c); // LATIN CAPITAL LETTER AE
            AddCharacter(0xc7, 'Ç', c); // LATIN CAPITAL LETTER C WITH CEDILLA
            AddCharacter(0xc8, 'È', c); // LATIN CAPITAL LETTER E WITH GRAVE
            AddCharacter(0xc9, 'É', c); // LATIN CAPITAL LETTER E WITH ACUTE
            AddCharacter(0xca, 'Ê', c); // LATIN CAPITAL LETTER E WITH CIRCUMFLEX
            AddCharacter(0xcb, 'Ë', c); // LATIN CAPITAL LETTER E WITH DIAERESIS
            AddCharacter(0xcc, 'Ì', c); // LATIN CAPITAL LETTER I WITH GRAVE
            AddCharacter(0xcd, 'Í', c); // LATIN CAPITAL LETTER I WITH ACUTE
            AddCharacter(0xce, 'Î', c); // LATIN CAPITAL LETTER I WITH CIRCUMFLEX
            AddCharacter(0xcf, 'Ï', c); // LATIN CAPITAL LETTER I WITH DIAERESIS
            AddCharacter(0xd0, 'Ð', c); // LATIN CAPITAL LETTER ETH
            AddCharacter(0xd1, 'Ñ', c); // LATIN CAPITAL LETTER N WITH TILDE
            AddCharacter(0xd2, 'Ò', c); // LATIN CAPITAL LETTER O WITH GRAVE
            AddCharacter(0xd3, 'Ó', c); // LATIN CAPITAL LETTER O WITH ACUTE
            AddCharacter(0xd4, 'Ô', c); // LATIN CAPITAL LETTER O WITH CIRCUMFLEX
            AddCharacter(0xd5, 'Õ', c); // LATIN CAPITAL LETTER O WITH TILDE
            AddCharacter(0xd6, 'Ö', c); // LATIN CAPITAL LETTER O WITH DIAERESIS
            AddCharacter(0xd7, '×', c); // MULTIPLICATION SIGN
            AddCharacter(0xd8, 'Ø', c); // LATIN CAPITAL LETTER O WITH STROKE
            AddCharacter(0xd9, 'Ù', c); // LATIN CAPITAL LETTER U WITH GRAVE
            AddCharacter(0xda, 'Ú', c); // LATIN CAPITAL LETTER U WITH ACUTE
            AddCharacter(0xdb, 'Û', c); // LATIN CAPITAL LETTER U WITH CIRCUMFLEX
            AddCharacter(0xdc, 'Ü', c); // LATIN CAPITAL LETTER U WITH DIAERESIS
            AddCharacter(0xdd, 'Ý', c); // LATIN CAPITAL LETTER Y WITH ACUTE
            AddCharacter(0xde, 'Þ', c); // LATIN CAPITAL LETTER THORN
            AddCharacter(0xdf, 'ß', c); // LATIN SMALL LETTER SHARP S
            AddCharacter(0xe0, 'à', c); // LATIN SMALL LETTER A WITH GRAVE
            AddCharacter(0xe1, 'á', c); // LATIN SMALL LETTER A WITH ACUTE
            AddCharacter(0xe2, 'â', c); // LATIN SMALL LETTER A WITH CIRCUMFLEX
            AddCharacter(0xe3, 'ã', c); // LATIN SMALL LETTER A WITH TILDE
            AddCharacter(0xe4, 'ä', c); // LATIN SMALL LETTER A WITH DIAERESIS
            AddCharacter(0xe5, 'å', c); // LATIN SMALL LETTER A WITH RING ABOVE
            AddCharacter(0xe6, 'æ', c); // LATIN SMALL LETTER AE
            AddCharacter(0xe7, 'ç', c); // LATIN SMALL LETTER C WITH CEDILLA
            AddCharacter(0xe8, 'è', c); // LATIN SMALL LETTER E WITH GRAVE
            AddCharacter(0xe9, 'é', c); // LATIN SMALL LETTER E WITH ACUTE
            AddCharacter(0xea, 'ê', c); // LATIN SMALL LETTER E WITH CIRCUMFLEX
            AddCharacter(0xeb, 'ë', c); // LATIN SMALL LETTER E WITH DIAERESIS
            AddCharacter(0xec, 'ì', c); // LATIN SMALL LETTER I WITH GRAVE
            AddCharacter(0xed, 'í', c); // LATIN SMALL LETTER I WITH ACUTE
            AddCharacter(0xee, 'î', c); // LATIN SMALL LETTER I WITH CIRCUMFLEX
            AddCharacter(0xef, 'ï', c); // LATIN SMALL LETTER I WITH DIAERESIS
            AddCharacter(0xf0, 'ð', c); // LATIN SMALL LETTER ETH
            AddCharacter(0xf1, 'ñ', c); // LATIN SMALL LETTER N WITH TILDE
            AddCharacter(0xf2, 'ò', c); // LATIN SMALL LETTER O WITH GRAVE
            AddCharacter(0xf3, 'ó', c); // LATIN SMALL LETTER O WITH ACUTE
            AddCharacter(0xf4, 'ô', c); // LATIN SMALL LETTER O WITH CIRCUMFLEX
            AddCharacter(0xf5, 'õ', c); // LATIN SMALL LETTER O WITH TILDE
            AddCharacter(0xf6, 'ö', c); // LATIN SMALL LETTER O WITH DIAERESIS
            AddCharacter(0xf7, '÷', c); // DIVISION SIGN
            AddCharacter(0xf8, 'ø', c); // LATIN SMALL LETTER O WITH STROKE
            AddCharacter(0xf9, 'ù', c); // LATIN SMALL LETTER U WITH GRAVE
            AddCharacter(0xfa, 'ú', c); // LATIN SMALL LETTER U WITH ACUTE
            AddCharacter(0xfb, 'û', c); // LATIN SMALL LETTER U WITH CIRCUMFLEX
            AddCharacter(0xfc, 'ü', c); // LATIN SMALL LETTER U WITH DIAERESIS
            AddCharacter(0xfd, 'ý', c); // LATIN SMALL LETTER Y WITH ACUTE
            AddCharacter(0xfe, 'þ', c); // LATIN SMALL LETTER THORN
            AddCharacter(0xff, 'ÿ', c); // LATIN SMALL LETTER Y WITH DIAERESIS

            #endregion
        }

        #endregion
    }

    /// <summary>
    /// Character set loader for ISO-IR 101
    /// </summary>
    public sealed class CharacterSetLoaderLatinAlphabetNo2 : CharacterSetLoaderSingleByte
    {
        #region Methods (1)

        /// <summary>
        /// Fills the tables for the Latin-2 set. The 0x20-0x7E part is identical to the Latin-1
        /// loader, and only the upper half differs. Bytes here no longer equal their code points.
        /// For example, 0xA1 maps to U+0104 'Ą', not U+00A1. Each entry must therefore be checked
        /// against the character itself rather than the byte value. As with Latin-1, control bytes
        /// and 0x80-0x9F are not registered.
        /// </summary>
        protected internal override void BuildTables(CharacterConverter c)
        {
            #region Standard

            // Blank
            AddCharacter(0x20, ' ', c); // SPACE
            // Punctuation 1
            AddCharacter(0x21, '!', c); // EXCLAMATION MARK
            AddCharacter(0x22, '\"', c); // QUOTATION MARK
            AddCharacter(0x23, '#', c); // NUMBER SIGN
            AddCharacter(0x24, '$', c); // DOLLAR SIGN
            AddCharacter(0x25, '%', c); // PERCENT SIGN
            AddCharacter(0x26, '&', c); // AMPERSAND
            AddCharacter(0x27, '\'', c); // APOSTROPHE
            AddCharacter(0x28, '(', c); // LEFT PARENTHESIS
            AddCharacter(0x29, ')', c); // RIGHT PARENTHESIS
            AddCharacter(0x2a, '*', c); // ASTERISK
            AddCharacter(0x2b, '+', c); // PLUS SIGN
            AddCharacter(0x2c, ',', c); // COMMA
            AddCharacter(0x2d, '-', c); // HYPHEN-MINUS
            AddCharacter(0x2e, '.', c); // FULL STOP
            AddCharacter(0x2f, '/', c); // SOLIDUS
            // Digits
            AddCharacter(0x30, '0', c); // DIGIT ZERO
            AddCharacter(0x31, '1', c); // DIGIT ONE
            AddCharacter(0x32, '2', c); // DIGIT TWO
            AddCharacter(0x33, '3', c); // DIGIT THREE
            AddCharacter(0x34, '4', c); // DIGIT FOUR
            AddCharacter(0x35, '5', c); // DIGIT FIVE
            AddCharacter(0x36, '6', c); // DIGIT SIX
            AddCharacter(0x37, '7', c); // DIGIT SEVEN
            AddCharacter(0x38, '8', c); // DIGIT EIGHT
            AddCharacter(0x39, '9', c); // DIGIT NINE
            // Punctuation 2
            AddCharacter(0x3a, ':', c); // COLON
            AddCharacter(0x3b, ';', c); // SEMI-COLON
            AddCharacter(0x3c, '<', c); // LESS-THAN SIGN
            AddCharacter(0x3d, '=', c); // EQUALS SIGN
            AddCharacter(0x3e, '>', c); // GREATER-THAN SIGN
            AddCharacter(0x3f, '?', c); // QUESTION MARK
            AddCharacter(0x40, '@', c); // COMMERCIAL AT
            // Uppercase
            AddCharacter(0x41, 'A', c); // LATIN CAPITAL LETTER A
            AddCharacter(0x42, 'B', c); // LATIN CAPITAL LETTER B
            AddCharacter(0x43, 'C', c); // LATIN CAPITAL LETTER C
            AddCharacter(0x44, 'D', c); // LATIN CAPITAL LETTER D
            AddCharacter(0x45, 'E', c); // LATIN CAPITAL LETTER E
            AddCharacter(0x46, 'F', c); // LATIN CAPITAL LETTER F
            AddCharacter(0x47, 'G', c); // LATIN CAPITAL LETTER G
            AddCharacter(0x48, 'H', c); // LATIN CAPITAL LETTER H
            AddCharacter(0x49, 'I', c); // LATIN CAPITAL LETTER I
            AddCharacter(0x4a, 'J', c); // LATIN CAPITAL LETTER J
            AddCharacter(0x4b, 'K', c); // LATIN CAPITAL LETTER K
            AddCharacter(0x4c, 'L', c); // LATIN CAPITAL LETTER L
            AddCharacter(0x4d, 'M', c); // LATIN CAPITAL LETTER M
            AddCharacter(0x4e, 'N', c); // LATIN CAPITAL LETTER N
            AddCharacter(0x4f, 'O', c); // LATIN CAPITAL LETTER O
            AddCharacter(0x50, 'P', c); // LATIN CAPITAL LETTER P
            AddCharacter(0x51, 'Q', c); // LATIN CAPITAL LETTER Q
            AddCharacter(0x52, 'R', c); // LATIN CAPITAL LETTER R
            AddCharacter(0x53, 'S', c); // LATIN CAPITAL LETTER S
            AddCharacter(0x54, 'T', c); // LATIN CAPITAL LETTER T
            AddCharacter(0x55, 'U', c); // LATIN CAPITAL LETTER U
            AddCharacter(0x56, 'V', c); // LATIN CAPITAL LETTER V
            AddCharacter(0x57, 'W', c); // LATIN CAPITAL LETTER W
            AddCharacter(0x58, 'X', c); // LATIN CAPITAL LETTER X
            AddCharacter(0x59, 'Y', c); // LATIN CAPITAL LETTER Y
            AddCharacter(0x5a, 'Z', c); // LATIN CAPITAL LETTER Z 
            // Punctuation 3
            AddCharacter(0x5b, '[', c); // LEFT SQUARE BRACKET
            AddCharacter(0x5c, '\\', c); // REVERSE SOLIDUS
            AddCharacter(0x5d, ']', c); // RIGHT SQUARE BRACKET
            AddCharacter(0x5e, '^', c); // CIRCUMFLEX ACCENT
            AddCharacter(0x5f, '_', c); // LOW LINE
            AddCharacter(0x60, '`', c); // GRAVE ACCENT
            // Lowercase
            AddCharacter(0x61, 'a', c); // LATIN SMALL LETTER A
            AddCharacter(0x62, 'b', c); // LATIN SMALL LETTER B
            AddCharacter(0x63, 'c', c); // LATIN SMALL LETTER C
            AddCharacter(0x64, 'd', c); // LATIN SMALL LETTER D
            AddCharacter(0x65, 'e', c); // LATIN SMALL LETTER E
            AddCharacter(0x66, 'f', c); // LATIN SMALL LETTER F
            AddCharacter(0x67, 'g', c); // LATIN SMALL LETTER G
            AddCharacter(0x68, 'h', c); // LATIN SMALL LETTER H
            AddCharacter(0x69, 'i', c); // LATIN SMALL LETTER I
            AddCharacter(0x6a, 'j', c); // LATIN SMALL LETTER J
            AddCharacter(0x6b, 'k', c); // LATIN SMALL LETTER K
            AddCharacter(0x6c, 'l', c); // LATIN SMALL LETTER L
            AddCharacter(0x6d, 'm', c); // LATIN SMALL LETTER M
            AddCharacter(0x6e, 'n', c); // LATIN SMALL LETTER N
            AddCharacter(0x6f, 'o', c); // LATIN SMALL LETTER O
            AddCharacter(0x70, 'p', c); // LATIN SMALL LETTER P
            AddCharacter(0x71, 'q', c); // LATIN SMALL LETTER Q
            AddCharacter(0x72, 'r', c); // LATIN SMALL LETTER R
            AddCharacter(0x73, 's', c); // LATIN SMALL LETTER S
            AddCharacter(0x74, 't', c); // LATIN SMALL LETTER T
            AddCharacter(0x75, 'u', c); // LATIN SMALL LETTER U
            AddCharacter(0x76, 'v', c); // LATIN SMALL LETTER V
            AddCharacter(0x77, 'w', c); // LATIN SMALL LETTER W
            AddCharacter(0x78, 'x', c); // LATIN SMALL LETTER X
            AddCharacter(0x79, 'y', c); // LATIN SMALL LETTER Y
            AddCharacter(0x7a, 'z', c); // LATIN SMALL LETTER Z
            // Punctuation 4
            AddCharacter(0x7b, '{', c); // LEFT CURLY BRACKET
            AddCharacter(0x7c, '|', c); // VERTICAL LINE
            AddCharacter(0x7d, '}', c); // RIGHT CURLY BRACKET
            AddCharacter(0x7e, '~', c); // TILDE
            // Supplementary items
            AddCharacter(0xa0, '\u00a0', c); // NO-BREAKING SPACE
            // This is the first byte whose meaning differs from Latin-1. Text decoded with the
            // wrong loader turns 'Ą' into '¡' without any error. Choosing the correct loader
            // before decoding is what keeps names intact.
            AddCharacter(0xa1, 'Ą', c); // LATIN CAPITAL LETTER A WITH OGONEK
            AddCharacter(0xa2, '˘', c); // BREVE
            AddCharacter(0xa3, 'Ł', c); // LATIN CAPITAL LETTER L WITH STROKE
            // Some symbols keep their Latin-1 positions, such as the currency sign, section sign,
            // diaeresis, degree sign and others. These entries have the same byte and character in
            // both tables, while their neighbours do not.
            AddCharacter(0xa4, '¤', c); // CURRENCY SIGN
            AddCharacter(0xa5, 'Ľ', c); // LATIN CAPITAL LETTER L WITH CARON
            AddCharacter(0xa6, 'Ś', c); // LATIN CAPITAL LETTER S WITH ACUTE
            AddCharacter(0xa7, '§', c); // SECTION SIGN
            AddCharacter(0xa8, '¨', c); // DIAERESIS
            AddCharacter(0xa9, 'Š', c); // LATIN CAPITAL LETTER S WITH CARON
            AddCharacter(0xaa, 'Ş', c); // LATIN CAPITAL LETTER S WITH CEDILLA
            AddCharacter(0xab, 'Ť', c); // LATIN CAPITAL LETTER T WITH CARON
            AddCharacter(0xac, 'Ź', c); // LATIN CAPITAL LETTER Z WITH ACUTE
            // The soft hyphen stays at the same byte as in Latin-1 and is written as an escape for
            // the same reason: it is invisible in source.
            AddCharacter(0xad, '\u00ad', c); // SOFT HYPHEN
            AddCharacter(0xae, 'Ž', c); // LATIN CAPITAL LETTER Z WITH CARON
            AddCharacter(0xaf, 'Ż', c); // LATIN CAPITAL LETTER Z WITH DOT ABOVE
            AddCharacter(0xb0, '°', c); // DEGREE SIGN
            AddCharacter(0xb1, 'ą', c); // LATIN SMALL LETTER A WITH OGONEK
            AddCharacter(0xb2, '˛', c); // OGONEK
            AddCharacter(0xb3, 'ł', c); // LATIN SMALL LETTER L WITH STROKE
            AddCharacter(0xb4, '´', c); // ACUTE ACCENT
            AddCharacter(0xb5, 'ľ', c); // LATIN SMALL LETTER L WITH CARON
            AddCharacter(0xb6, 'ś', c); // LATIN SMALL LETTER S WITH ACUTE
            // Several entries in this range are standalone diacritics (breve, ogonek, caron,
            // double acute, dot above), not letters. They map to spacing modifier characters and
            // must not be replaced with combining marks, which would change the decoded string
            // length.
            AddCharacter(0xb7, 'ˇ', c); // CARON
            AddCharacter(0xb8, '¸', c); // CEDILLA
            AddCharacter(0xb9, 'š', c); // LATIN SMALL LETTER S WITH CARON
            AddCharacter(0xba, 'ş', c); // LATIN SMALL LETTER S WITH CEDILLA
            AddCharacter(0xbb, 'ť', c); // LATIN SMALL LETTER T WITH CARON
            AddCharacter(0xbc, 'ź', c); // LATIN SMALL LETTER Z WITH ACUTE
            AddCharacter(0xbd, '˝', c); // DOUBLE ACUTE ACCENT
            AddCharacter(0xbe, 'ž', c); // LATIN SMALL LETTER Z WITH CARON
            AddCharacter(0xbf, 'ż', c); // LATIN SMALL LETTER Z WITH DOT ABOVE
            AddCharacter(0xc0, 'Ŕ', c); // LATIN CAPITAL LETTER R WITH ACUTE
            AddCharacter(0xc1, 'Á', c); // LATIN CAPITAL LETTER A WITH ACUTE
            AddCharacter(0xc2, 'Â', c); // LATIN CAPITAL LETTER A WITH CIRCUMFLEX
            AddCharacter(0xc3, 'Ă', c); // LATIN CAPITAL LETTER A WITH BREVE
            AddCharacter(0xc4, 'Ä', c); // LATIN CAPITAL LETTER A WITH DIAERESIS
            AddCharacter(0xc5, 'Ĺ', c); // LATIN CAPITAL LETTER L WITH ACUTE
            AddCharacter(0xc6, 'Ć', c); // LATIN CAPITAL LETTER C WITH ACUTE
            AddCharacter(0xc7, 'Ç', c); // LATIN CAPITAL LETTER C WITH CEDILLA
            AddCharacter(0xc8, 'Č', c); // LATIN CAPITAL LETTER C WITH CARON
            AddCharacter(0xc9, 'É', c); // LATIN CAPITAL LETTER E WITH ACUTE
            AddCharacter(0xca, 'Ę', c); // LATIN CAPITAL LETTER E WITH OGONEK
            AddCharacter(0xcb, 'Ë', c); // LATIN CAPITAL LETTER E WITH DIAERESIS
            AddCharacter(0xcc, 'Ě', c); // LATIN CAPITAL LETTER E WITH CARON
            AddCharacter(0xcd, 'Í', c); // LATIN CAPITAL LETTER I WITH ACUTE
            AddCharacter(0xce, 'Î', c); // LATIN CAPITAL LETTER I WITH CIRCUMFLEX
            AddCharacter(0xcf, 'Ď', c); // LATIN CAPITAL LETTER D WITH CARON
            AddCharacter(0xd0, 'Đ', c); // LATIN CAPITAL LETTER D WITH STROKE
            AddCharacter(0xd1, 'Ń', c); // LATIN CAPITAL LETTER N WITH ACUTE
            AddCharacter(0xd2, 'Ň', c); // LATIN CAPITAL LETTER N WITH CARON
            AddCharacter(0xd3, 'Ó', c); // LATIN CAPITAL LETTER O WITH ACUTE
            AddCharacter(0xd4, 'Ô', c); // LATIN CAPITAL LETTER O WITH CIRCUMFLEX
            // The double-acute letters are distinct from the tilde letters at the same bytes in
            // Latin-1. For example, 0xD5 is 'Ő' here but 'Õ' there.
            AddCharacter(0xd5, 'Ő', c); // LATIN CAPITAL LETTER O WITH DOUBLE ACUTE
            AddCharacter(0xd6, 'Ö', c); // LATIN CAPITAL LETTER O WITH DIAERESIS
            AddCharacter(0xd7, '×', c); // MULTIPLICATION SIGN
            AddCharacter(0xd8, 'Ř', c); // LATIN CAPITAL LETTER R WITH CARON
            AddCharacter(0xd9, 'Ů', c); // LATIN CAPITAL LETTER U WITH RING ABOVE
            AddCharacter(0xda, 'Ú', c); // LATIN CAPITAL LETTER U WITH ACUTE
            AddCharacter(0xdb, 'Ű', c); // LATIN CAPITAL LETTER U WITH DOUBLE ACUTE
            AddCharacter(0xdc, 'Ü', c); // LATIN CAPITAL LETTER U WITH DIAERESIS
            AddCharacter(0xdd, 'Ý', c); // LATIN CAPITAL LETTER Y WITH ACUTE
            AddCharacter(0xde, 'Ţ', c); // LATIN CAPITAL LETTER T WITH CEDILLA
            AddCharacter(0xdf, 'ß', c); // LATIN SMALL LETTER SHARP S
            AddCharacter(0xe0, 'ŕ', c); // LATIN SMALL LETTER R WITH ACUTE
            AddCharacter(0xe1, 'á', c); // LATIN SMALL LETTER A WITH ACUTE
            AddCharacter(0xe2, 'â', c); // LATIN SMALL LETTER A WITH CIRCUMFLEX
            AddCharacter(0xe3, 'ă', c); // LATIN SMALL LETTER A WITH BREVE
            AddCharacter(0xe4, 'ä', c); // LATIN SMALL LETTER A WITH DIAERESIS
            AddCharacter(0xe5, 'ĺ', c); // LATIN SMALL LETTER L WITH ACUTE
            AddCharacter(0xe6, 'ć', c); // LATIN SMALL LETTER C WITH ACUTE
            AddCharacter(0xe7, 'ç', c); // LATIN SMALL LETTER C WITH CEDILLA
            AddCharacter(0xe8, 'č', c); // LATIN SMALL LETTER C WITH CARON
            AddCharacter(0xe9, 'é', c); // LATIN SMALL LETTER E WITH ACUTE
            AddCharacter(0xea, 'ę', c); // LATIN SMALL LETTER E WITH OGONEK
            AddCharacter(0xeb, 'ë', c); // LATIN SMALL LETTER E WITH DIAERESIS
            AddCharacter(0xec, 'ě', c); // LATIN SMALL LETTER E WITH CARON
            AddCharacter(0xed, 'í', c); // LATIN SMALL LETTER I WITH ACUTE
            AddCharacter(0xee, 'î', c); // LATIN SMALL LETTER I WITH CIRCUMFLEX
            AddCharacter(0xef, 'ď', c); // LATIN SMALL LETTER D WITH CARON
            AddCharacter(0xf0, 'đ', c); // LATIN SMALL LETTER D WITH STROKE
            AddCharacter(0xf1, 'ń', c); // LATIN SMALL LETTER N WITH ACUTE
            AddCharacter(0xf2, 'ň', c); // LATIN SMALL LETTER N WITH CARON
            AddCharacter(0xf3, 'ó', c); // LATIN SMALL LETTER O WITH ACUTE
            AddCharacter(0xf4, 'ô', c); // LATIN SMALL LETTER O WITH CIRCUMFLEX
            AddCharacter(0xf5, 'ő', c); // LATIN SMALL LETTER O WITH DOUBLE ACUTE
            AddCharacter(0xf6, 'ö', c); // LATIN SMALL LETTER O WITH DIAERESIS
            AddCharacter(0xf7, '÷', c); // DIVISION SIGN
            AddCharacter(0xf8, 'ř', c); // LATIN SMALL LETTER R WITH CARON
            AddCharacter(0xf9, 'ů', c); // LATIN SMALL LETTER U WITH RING ABOVE
            AddCharacter(0xfa, 'ú', c); // LATIN SMALL LETTER U WITH ACUTE
            AddCharacter(0xfb, 'ű', c); // LATIN SMALL LETTER U WITH DOUBLE ACUTE
            AddCharacter(0xfc, 'ü', c); // LATIN SMALL LETTER U WITH DIAERESIS
            AddCharacter(0xfd, 'ý', c); // LATIN SMALL LETTER Y WITH ACUTE
            AddCharacter(0xfe, 'ţ', c); // LATIN SMALL LETTER T WITH CEDILLA
            // 0xFF is the dot-above diacritic in this set, not 'ÿ' as in Latin-1. Every byte from
            // 0xA0 to 0xFF is filled in this table, with no gaps.
            AddCharacter(0xff, '˙', c); // DOT ABOVE

            #endregion
        }

        #endregion
    }

    /// <summary>
    /// Character set loader for ISO-IR 109
    /// </summary>
    public sealed class CharacterSetLoaderLatinAlphabetNo3 : CharacterSetLoaderSingleByte
    {
        #region Methods (1)

        /// <summary>
        /// Fills the tables for the Latin-3 set. Unlike the other two single-byte loaders, this one
        /// deliberately leaves some upper-half bytes unregistered: 0xA5, 0xAE, 0xBE, 0xC3, 0xD0,
        /// 0xE3 and 0xF0 have no AddCharacter call. Those bytes therefore decode however the
        /// converter treats a byte with no table entry. Adding a mapping for them would accept byte
        /// values this set does not define.
        /// </summary>
        protected internal override void BuildTables(CharacterConverter c)
        {
            #region Standard

            // Blank
            AddCharacter(0x20, ' ', c); // SPACE
            // Punctuation 1
            AddCharacter(0x21, '!', c); // EXCLAMATION MARK
            AddCharacter(0x22, '\"', c); // QUOTATION MARK
            AddCharacter(0x23, '#', c); // NUMBER SIGN
            AddCharacter(0x24, '$', c); // DOLLAR SIGN
            AddCharacter(0x25, '%', c); // PERCENT SIGN
            AddCharacter(0x26, '&', c); // AMPERSAND
            AddCharacter(0x27, '\'', c); // APOSTROPHE
            AddCharacter(0x28, '(', c); // LEFT PARENTHESIS
            AddCharacter(0x29, ')', c); // RIGHT PARENTHESIS
            AddCharacter(0x2a, '*', c); // ASTERISK
            AddCharacter(0x2b, '+', c); // PLUS SIGN
            AddCharacter(0x2c, ',', c); // COMMA
            AddCharacter(0x2d, '-', c); // HYPHEN-MINUS
            AddCharacter(0x2e, '.', c); // FULL STOP
            AddCharacter(0x2f, '/', c); // SOLIDUS
            // Digits
            AddCharacter(0x30, '0', c); // DIGIT ZERO
            AddCharacter(0x31, '1', c); // DIGIT ONE
            AddCharacter(0x32, '2', c); // DIGIT TWO
            AddCharacter(0x33, '3', c); // DIGIT THREE
            AddCharacter(0x34, '4', c); // DIGIT FOUR
            AddCharacter(0x35, '5', c); // DIGIT FIVE
            AddCharacter(0x36, '6', c); // DIGIT SIX
            AddCharacter(0x37, '7', c); // DIGIT SEVEN
            AddCharacter(0x38, '8', c); // DIGIT EIGHT
            AddCharacter(0x39, '9', c); // DIGIT NINE
            // Punctuation 2
            AddCharacter(0x3a, ':', c); // COLON
            AddCharacter(0x3b, ';', c); // SEMI-COLON
            AddCharacter(0x3c, '<', c); // LESS-THAN SIGN
            AddCharacter(0x3d, '=', c); // EQUALS SIGN
            AddCharacter(0x3e, '>', c); // GREATER-THAN SIGN
            AddCharacter(0x3f, '?', c); // QUESTION MARK
            AddCharacter(0x40, '@', c); // COMMERCIAL AT
            // Uppercase
            AddCharacter(0x41, 'A', c); // LATIN CAPITAL LETTER A
            AddCharacter(0x42, 'B', c); // LATIN CAPITAL LETTER B
            AddCharacter(0x43, 'C', c); // LATIN CAPITAL LETTER C
            AddCharacter(0x44, 'D', c); // LATIN CAPITAL LETTER D
            AddCharacter(0x45, 'E', c); // LATIN CAPITAL LETTER E
            AddCharacter(0x46, 'F', c); // LATIN CAPITAL LETTER F
            AddCharacter(0x47, 'G', c); // LATIN CAPITAL LETTER G
            AddCharacter(0x48, 'H', c); // LATIN CAPITAL LETTER H
            AddCharacter(0x49, 'I', c); // LATIN CAPITAL LETTER I
            AddCharacter(0x4a, 'J', c); // LATIN CAPITAL LETTER J
            AddCharacter(0x4b, 'K', c); // LATIN CAPITAL LETTER K
            AddCharacter(0x4c, 'L', c); // LATIN CAPITAL LETTER L
            AddCharacter(0x4d, 'M', c); // LATIN CAPITAL LETTER M
            AddCharacter(0x4e, 'N', c); // LATIN CAPITAL LETTER N
            AddCharacter(0x4f, 'O', c); // LATIN CAPITAL LETTER O
            AddCharacter(0x50, 'P', c); // LATIN CAPITAL LETTER P
            AddCharacter(0x51, 'Q', c); // LATIN CAPITAL LETTER Q
            AddCharacter(0x52, 'R', c); // LATIN CAPITAL LETTER R
            AddCharacter(0x53, 'S', c); // LATIN CAPITAL LETTER S
            AddCharacter(0x54, 'T', c); // LATIN CAPITAL LETTER T
            AddCharacter(0x55, 'U', c); // LATIN CAPITAL LETTER U
            AddCharacter(0x56, 'V', c); // LATIN CAPITAL LETTER V
            AddCharacter(0x57, 'W', c); // LATIN CAPITAL LETTER W
            AddCharacter(0x58, 'X', c); // LATIN CAPITAL LETTER X
            AddCharacter(0x59, 'Y', c); // LATIN CAPITAL LETTER Y
            AddCharacter(0x5a, 'Z', c); // LATIN CAPITAL LETTER Z 
            // Punctuation 3
            AddCharacter(0x5b, '[', c); // LEFT SQUARE BRACKET
            AddCharacter(0x5c, '\\', c); // REVERSE SOLIDUS
            AddCharacter(0x5d, ']', c); // RIGHT SQUARE BRACKET
            AddCharacter(0x5e, '^', c); // CIRCUMFLEX ACCENT
            AddCharacter(0x5f, '_', c); // LOW LINE
            AddCharacter(0x60, '`', c); // GRAVE ACCENT
            // Lowercase
            AddCharacter(0x61, 'a', c); // LATIN SMALL LETTER A
            AddCharacter(0x62, 'b', c); // LATIN SMALL LETTER B
            AddCharacter(0x63, 'c', c); // LATIN SMALL LETTER C
            AddCharacter(0x64, 'd', c); // LATIN SMALL LETTER D
            AddCharacter(0x65, 'e', c); // LATIN SMALL LETTER E
            AddCharacter(0x66, 'f', c); // LATIN SMALL LETTER F
            AddCharacter(0x67, 'g', c); // LATIN SMALL LETTER G
            AddCharacter(0x68, 'h', c); // LATIN SMALL LETTER H
            AddCharacter(0x69, 'i', c); // LATIN SMALL LETTER I
            AddCharacter(0x6a, 'j', c); // LATIN SMALL LETTER J
            AddCharacter(0x6b, 'k', c); // LATIN SMALL LETTER K
            AddCharacter(0x6c, 'l', c); // LATIN SMALL LETTER L
            AddCharacter(0x6d, 'm', c); // LATIN SMALL LETTER M
            AddCharacter(0x6e, 'n', c); // LATIN SMALL LETTER N
            AddCharacter(0x6f, 'o', c); // LATIN SMALL LETTER O
            AddCharacter(0x70, 'p', c); // LATIN SMALL LETTER P
            AddCharacter(0x71, 'q', c); // LATIN SMALL LETTER Q
            AddCharacter(0x72, 'r', c); // LATIN SMALL LETTER R
            AddCharacter(0x73, 's', c); // LATIN SMALL LETTER S
            AddCharacter(0x74, 't', c); // LATIN SMALL LETTER T
            AddCharacter(0x75, 'u', c); // LATIN SMALL LETTER U
            AddCharacter(0x76, 'v', c); // LATIN SMALL LETTER V
            AddCharacter(0x77, 'w', c); // LATIN SMALL LETTER W
            AddCharacter(0x78, 'x', c); // LATIN SMALL LETTER X
            AddCharacter(0x79, 'y', c); // LATIN SMALL LETTER Y
            AddCharacter(0x7a, 'z', c); // LATIN SMALL LETTER Z
            // Punctuation 4
            AddCharacter(0x7b, '{', c); // LEFT CURLY BRACKET
            AddCharacter(0x7c, '|', c); // VERTICAL LINE
            AddCharacter(0x7d, '}', c); // RIGHT CURLY BRACKET
            AddCharacter(0x7e, '~', c); // TILDE
            // Supplementary items
            AddCharacter(0xa0, '\u00a0', c); // NO-BREAKING SPACE
            // In this set, 0xA1 is 'Ħ'. It differs from both Latin-1 ('¡') and Latin-2 ('Ą'), so
            // the three loaders cannot share upper-half entries even where the bytes look alike.
            AddCharacter(0xa1, 'Ħ', c); // LATIN CAPITAL LETTER H WITH STROKE
            AddCharacter(0xa2, '˘', c); // BREVE
            AddCharacter(0xa3, '£', c); // POUND SIGN
            AddCharacter(0xa4, '¤', c); // CURRENCY SIGN
            // 0xA5 is skipped on purpose, so this entry follows 0xA4 directly. Do not fill the
            // gap.
            AddCharacter(0xa6, 'Ĥ', c); // LATIN CAPITAL LETTER H WITH CIRCUMFLEX
            AddCharacter(0xa7, '§', c); // SECTION SIGN
            AddCharacter(0xa8, '¨', c); // DIAERESIS
            AddCharacter(0xa9, 'İ', c); // LATIN CAPITAL LETTER I WITH DOT ABOVE
            AddCharacter(0xaa, 'Ş', c); // LATIN CAPITAL LETTER S WITH CEDILLA
            AddCharacter(0xab, 'Ğ', c); // LATIN CAPITAL LETTER G WITH BREVE
            AddCharacter(0xac, 'Ĵ', c); // LATIN CAPITAL LETTER J WITH CIRCUMFLEX
            AddCharacter(0xad, '\u00ad', c); // SOFT HYPHEN
            // 0xAE is skipped on purpose, so this entry follows 0xAD directly.
            AddCharacter(0xaf, 'Ż', c); // LATIN CAPITAL LETTER Z WITH DOT ABOVE
            AddCharacter(0xb0, '°', c); // DEGREE SIGN
            AddCharacter(0xb1, 'ħ', c); // LATIN SMALL LETTER H WITH STROKE
            AddCharacter(0xb2, '²', c); // SUPERSCRIPT TWO
            AddCharacter(0xb3, '³', c); // SUPERSCRIPT THREE
            AddCharacter(0xb4, '´', c); // ACUTE ACCENT
            AddCharacter(0xb5, 'µ', c); // MICRO SIGN
            AddCharacter(0xb6, 'ĥ', c); // LATIN SMALL LETTER H WITH CIRCUMFLEX
            AddCharacter(0xb7, '·', c); // MIDDLE DOT
            AddCharacter(0xb8, '¸', c); // CEDILLA
            AddCharacter(0xb9, 'ı', c); // LATIN SMALL LETTER DOTLESS I
            AddCharacter(0xba, 'ş', c); // LATIN SMALL LETTER S WITH CEDILLA
            AddCharacter(0xbb, 'ğ', c); // LATIN SMALL LETTER G WITH BREVE
            AddCharacter(0xbc, 'ĵ', c); // LATIN SMALL LETTER J WITH CIRCUMFLEX
            AddCharacter(0xbd, '½', c); // VULGAR FRACTION ONE HALF
            // 0xBE is skipped on purpose, so this entry follows 0xBD directly.
            AddCharacter(0xbf, 'ż', c); // LATIN SMALL LETTER Z WITH DOT ABOVE
            AddCharacter(0xc0, 'À', c); // LATIN CAPITAL LETTER A WITH GRAVE
            AddCharacter(0xc1, 'Á', c); // LATIN CAPITAL LETTER A WITH ACUTE
            AddCharacter(0xc2, 'Â', c); // LATIN CAPITAL LETTER A WITH CIRCUMFLEX
            // 0xC3 is skipped on purpose, so this entry follows 0xC2 directly.
            AddCharacter(0xc4, 'Ä', c); // LATIN CAPITAL LETTER A WITH DIAERESIS
            AddCharacter(0xc5, 'Ċ', c); // LATIN CAPITAL LETTER C WITH DOT ABOVE
            AddCharacter(0xc6, 'Ĉ', c); // LATIN CAPITAL LETTER C WITH CIRCUMFLEX
            AddCharacter(0xc7, 'Ç', c); // LATIN CAPITAL LETTER C WITH CEDILLA
            AddCharacter(0xc8, 'È', c); // LATIN CAPITAL LETTER E WITH GRAVE
            AddCharacter(0xc9, 'É', c); // LATIN CAPITAL LETTER E WITH ACUTE
            AddCharacter(0xca, 'Ê', c); // LATIN CAPITAL LETTER E WITH CIRCUMFLEX
            AddCharacter(0xcb, 'Ë', c); // LATIN CAPITAL LETTER E WITH DIAERESIS
            AddCharacter(0xcc, 'Ì', c); // LATIN CAPITAL LETTER I WITH GRAVE
            AddCharacter(0xcd, 'Í', c); // LATIN CAPITAL LETTER I WITH ACUTE
            AddCharacter(0xce, 'Î', c); // LATIN CAPITAL LETTER I WITH CIRCUMFLEX
            AddCharacter(0xcf, 'Ï', c); // LATIN CAPITAL LETTER I WITH DIAERESIS
            // 0xD0 is skipped on purpose, so this entry follows 0xCF directly.
            AddCharacter(0xd1, 'Ñ', c); // LATIN CAPITAL LETTER N WITH TILDE
            AddCharacter(0xd2, 'Ò', c); // LATIN CAPITAL LETTER O WITH GRAVE
            AddCharacter(0xd3, 'Ó', c); // LATIN CAPITAL LETTER O WITH ACUTE
            AddCharacter(0xd4, 'Ô', c); // LATIN CAPITAL LETTER O WITH CIRCUMFLEX
            AddCharacter(0xd5, 'Ġ', c); // LATIN CAPITAL LETTER G WITH DOT ABOVE
            AddCharacter(0xd6, 'Ö', c); // LATIN CAPITAL LETTER O WITH DIAERESIS
            AddCharacter(0xd7, '×', c); // MULTIPLICATION SIGN
            AddCharacter(0xd8, 'Ĝ', c); // LATIN CAPITAL LETTER G WITH CIRCUMFLEX
            AddCharacter(0xd9, 'Ù', c); // LATIN CAPITAL LETTER U WITH GRAVE
            AddCharacter(0xda, 'Ú', c); // LATIN CAPITAL LETTER U WITH ACUTE
            AddCharacter(0xdb, 'Û', c); // LATIN CAPITAL LETTER U WITH CIRCUMFLEX
            AddCharacter(0xdc, 'Ü', c); // LATIN CAPITAL LETTER U WITH DIAERESIS
            AddCharacter(0xdd, 'Ŭ', c); // LATIN CAPITAL LETTER U WITH BREVE
            AddCharacter(0xde, 'Ŝ', c); // LATIN CAPITAL LETTER S WITH CIRCUMFLEX
            AddCharacter(0xdf, 'ß', c); // LATIN SMALL LETTER SHARP S
            AddCharacter(0xe0, 'à', c); // LATIN SMALL LETTER A WITH GRAVE
            AddCharacter(0xe1, 'á', c); // LATIN SMALL LETTER A WITH ACUTE
            AddCharacter(0xe2, 'â', c); // LATIN SMALL LETTER A WITH CIRCUMFLEX
            // 0xE3 is skipped on purpose, so this entry follows 0xE2 directly.
            AddCharacter(0xe4, 'ä', c); // LATIN SMALL LETTER A WITH DIAERESIS
            AddCharacter(0xe5, 'ċ', c); // LATIN SMALL LETTER C WITH DOT ABOVE
            AddCharacter(0xe6, 'ĉ', c); // LATIN SMALL LETTER C WITH CIRCUMFLEX
            AddCharacter(0xe7, 'ç', c); // LATIN SMALL LETTER C WITH CEDILLA
            AddCharacter(0xe8, 'è', c); // LATIN SMALL LETTER E WITH GRAVE
            AddCharacter(0xe9, 'é', c); // LATIN SMALL LETTER E WITH ACUTE
            AddCharacter(0xea, 'ê', c); // LATIN SMALL LETTER E WITH CIRCUMFLEX
            AddCharacter(0xeb, 'ë', c); // LATIN SMALL LETTER E WITH DIAERESIS
            AddCharacter(0xec, 'ì', c); // LATIN SMALL LETTER I WITH GRAVE
            AddCharacter(0xed, 'í', c); // LATIN SMALL LETTER I WITH ACUTE
            AddCharacter(0xee, 'î', c); // LATIN SMALL LETTER I WITH CIRCUMFLEX
            AddCharacter(0xef, 'ï', c); // LATIN SMALL LETTER I WITH DIAERESIS
            // 0xF0 is skipped on purpose, so this entry follows 0xEF directly.
            AddCharacter(0xf1, 'ñ', c); // LATIN SMALL LETTER N WITH TILDE
            AddCharacter(0xf2, 'ò', c); // LATIN SMALL LETTER O WITH GRAVE
            AddCharacter(0xf3, 'ó', c); // LATIN SMALL LETTER O WITH ACUTE
            AddCharacter(0xf4, 'ô', c); // LATIN SMALL LETTER O WITH CIRCUMFLEX
            AddCharacter(0xf5, 'ġ', c); // LATIN SMALL LETTER G WITH DOT ABOVE
            AddCharacter(0xf6, 'ö', c); // LATIN SMALL LETTER O WITH DIAERESIS
            AddCharacter(0xf7, '÷', c); // DIVISION SIGN
            AddCharacter(0xf8, 'ĝ', c); // LATIN SMALL LETTER G WITH CIRCUMFLEX
            AddCharacter(0xf9, 'ù', c); // LATIN SMALL LETTER U WITH GRAVE
            AddCharacter(0xfa, 'ú', c); // LATIN SMALL LETTER U WITH ACUTE
            AddCharacter(0xfb, 'û', c); // LATIN SMALL LETTER U WITH CIRCUMFLEX
            AddCharacter(0xfc, 'ü', c); // LATIN SMALL LETTER U WITH DIAERESIS
            AddCharacter(0xfd, 'ŭ', c); // LATIN SMALL LETTER U WITH BREVE
            AddCharacter(0xfe, 'ŝ', c); // LATIN SMALL LETTER S WITH CIRCUMFLEX
            // 0xFF is the dot-above diacritic here, the same as in Latin-2. In total this table
            // registers 95 bytes below 0x80 and 89 in the upper half, because 7 of the 96
            // upper-half positions are left empty.
            AddCharacter(0xff, '˙', c); // DOT ABOVE

            #endregion
        }

        #endregion
    }

    /// <summary>
    /// Character set loader for ISO-IR 149 aka KS X 1001 KOREAN
    /// </summary>
    public sealed partial class CharacterSetLoaderKoreanKSX1001 : CharacterSetLoaderDoubleByte
    {
    }
    #endregion
}

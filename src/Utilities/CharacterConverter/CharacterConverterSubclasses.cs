namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
    #region Using Directives

    using System;
    using System.Text;
    using Zentevik.EvvaVex.Private.Base.Utilities.Caching;
    using Zentevik.EvvaVex.Public.Exceptions;

    #endregion

    #region CharacterConverterSingleByte

    /// <summary>
    /// Implementation of the characterConverter for a single  byte
    /// character set 
    /// </summary>
    public class CharacterConverterSingleByte : CharacterConverter
    {
        /// <summary>
        /// Encoding table with 256 maps selected by the high byte of a char, each map indexed by
        /// the low byte. A null map or a zero entry means the char has no code in this set.
        /// </summary>
        private byte[][] unicodeToByte;
        /// <summary>
        /// Decoding table indexed directly by the byte value (see Index). A zero entry means the
        /// byte has no Unicode char.
        /// </summary>
        private char[] byteToUnicode;

        /// <summary>
        /// Constructor used by the "factory" - The CharacterSetEnumerator
        /// </summary>
        /// <param name="theMcsId"></param>
        /// <param name="theSupportsSeparator"></param>
        /// <param name="theG0Escape"></param>
        /// <param name="theG1Escape"></param>
        /// <param name="theG0ID"></param>
        /// <param name="theG1ID"></param>
        /// <param name="theDefinedTerm"></param>
        /// <param name="theDefinedTermWithCodeExtension"></param>
        protected internal CharacterConverterSingleByte(
            int theMcsId,
            bool theSupportsSeparator,
            byte[] theG0Escape,
            byte[] theG1Escape,
            int theG0ID,
            int theG1ID,
            string theDefinedTerm,
            string theDefinedTermWithCodeExtension)
            : base(
                theMcsId,
                theSupportsSeparator,
                theG0Escape,
                theG1Escape,
                theG0ID,
                theG1ID,
                theDefinedTerm,
                theDefinedTermWithCodeExtension)
        {}

        /// <summary>
        /// Both tables must be set before any CanEncode, Encode or Decode call, or those calls
        /// dereference null. The arrays are stored as given and not copied.
        /// </summary>
        internal virtual void SetTables(byte[][] theUnicodeToByte, char[] theByteToUnicode)
        {
            this.unicodeToByte = theUnicodeToByte;
            this.byteToUnicode = theByteToUnicode;
        }

        /// <summary>
        /// Only reports where c would go and consumes nothing. Bytes below 128 are G0 and the rest
        /// are G1, e.g. U+00E9 looks up map 0x00 at offset 0xE9.
        /// </summary>
        public override CharacterConverter.EncodingConstants CanEncode(char c)
        {
            // a single byte charset can always be encoded to G0 or G1
            // if the UnicodeByte map provides an character map for the
            // (first part of the) unicodeChar 

            // UnicodeCharacter , 16 bit unicode char        2    1
            //                                               00 00 000 000000000
            //                  Map index                        --- lower 8 bits
            //                                                   -------- upper 8 bits
            //                  map offset                             --------- lower 8 bits    

            int unicodeIndex = (c >> 8) & 0xFF;       // index into the map :  Unicode value(2)
            int unicodeCharacterIndex = c & 0xFF;     // index into a particular map : Unicode value(1)

            // A missing map means the whole 256-char block starting at (c & 0xFF00) is outside
            // this set.
            byte[] theMap = unicodeToByte[unicodeIndex];
            if (theMap == null)
            {
                return CharacterConverter.EncodingConstants.EncodedToUnknown;
            }

            // Zero is reserved as "no mapping", so a char can never encode to byte 0.
            byte theByteCode = theMap[unicodeCharacterIndex];
            if (theByteCode == 0)
            {
                return CharacterConverter.EncodingConstants.EncodedToUnknown;
            }

            if (theByteCode < 128)
            {
                return CharacterConverter.EncodingConstants.EncodedToG0;
            }
            else
            {
                return CharacterConverter.EncodingConstants.EncodedToG1;
            }
        }

        /// <summary>
        /// Encodes chars until the first one that cannot be encoded and leaves that char unread in
        /// the buffer. Returns the number of chars written, one byte each. An empty buffer returns
        /// 0.
        /// </summary>
        public override int Encode(CharBuffer inCharBuffer, ByteBuffer outByteBuffer, bool personName)
        {

            // counts the number of chars of the input stream thaat
            // could be encoded, the return value of the functions
            int nrOfCharsEncoded = 0;

            // the map for encoding the characters
            byte[] theMap = null;

            // the map index of the map
            int unicodeIndex = -1;

            // theMap and unicodeIndex act as a one-entry cache. The -1 start value forces a lookup
            // on the first char, because no high byte equals -1.
            while (inCharBuffer.NotAtEnd())
            {
                char inChar = inCharBuffer.Next();

                // check if this is a name, PN == person name:
                if (personName)
                {
                    // check for a component group separator 
                    // in a Person Name: ^ and a group separator: = 
                    if (inChar == '^' || inChar == '=')
                    {
                        // put character back onto the buffer
                        inCharBuffer.Previous();
                        // The separator stays in the buffer so the caller can emit it and restart
                        // the next name component, possibly with a different character set.
                        return nrOfCharsEncoded;
                    }
                }

                #region charconv-doc

                // UnicodeCharacter , 16 bit unicode char        2    1
                //                                               00 00 000 000000000
                //                  Map Index                       --- lower 8 bits
                //                                                   -------- upper 8 bits
                //                  Map offset                             --------- lower 8 bits    
                #endregion

                int theUnicodeIndex      =  (inChar >> 8) & 0xFF;     // the upper 8 bits index the maps: Unicode value(2)
                int theUnicodeCharacterIndex = inChar & 0xFF;            // the lower 8 bits index the map: Unicode value(1)

                if (theUnicodeIndex != unicodeIndex)
                {
                    // The map is looked up again only when the high byte changes. A run of chars
                    // from one block reuses the same map.
                    theMap = unicodeToByte[theUnicodeIndex];
                    unicodeIndex = theUnicodeIndex;

                    if (theMap == null)
                    {
                        //  stop encoding if this character cannot
                        // be encoded into the current character set

                        // put character back onto the buffer
                        inCharBuffer.Previous();
                        // Stopping here rather than skipping lets the caller switch to another
                        // converter for the rest of the text.
                        return nrOfCharsEncoded;
                    }
                }

                // The offset is always 0..255, so a non-null map must hold at least 256 entries.
                byte byteCode = theMap[theUnicodeCharacterIndex];

                if (byteCode == 0)
                {
                    //  stop encoding if this character cannot
                    // be encoded into the current character set

                    // put character back onto the buffer
                    inCharBuffer.Previous();
                    return nrOfCharsEncoded;
                }

                // add this char to the output stream
                outByteBuffer.Append(byteCode);
                nrOfCharsEncoded++;

            }

            return nrOfCharsEncoded;
        } 

        /// <summary>
        /// Same as Encode, but also stops at the first char whose byte does not pass the G0 test. A
        /// mixed string is therefore split at the G0/G1 boundary.
        /// </summary>
        public override int EncodeG0(CharBuffer inCharBuffer, ByteBuffer outByteBuffer, bool personName)
        {

            // counts the number of chars of the input stream thaat
            // could be encoded, the return value of the functions
            int nrOfCharsEncoded = 0;

            // the map for encoding the characters
            byte[] theMap = null;

            // the map index of the current
            int unicodeIndex = -1;

            while (inCharBuffer.NotAtEnd())
            {
                char inChar = inCharBuffer.Next();

                // check if this is a name, PN == person name:
                if (personName)
                {
                    // check for a component group separator 
                    // in a Person Name: ^ and a group separator: = 
                    if (inChar == '=' || inChar == '^')
                    {
                        // put character back onto the buffer
                        inCharBuffer.Previous();
                        return nrOfCharsEncoded;
                    }
                }

                #region charconv-doc                

                // UnicodeCharacter , 16 bit unicode char        2    1
                //                                               00 00 000 000000000
                //                  Map Index                       --- lower 8 bits
                //                                                   -------- upper 8 bits
                //                  Map offset                             --------- lower 8 bits    

                #endregion
                int theUnicodeIndex      = (inChar >> 8) & 0xFF;    // the upper 8 bits index the maps: Unicode value(2)                                                                
                int theUnicodeCharacterIndex = inChar & 0xFF;           // the lower 8 bits index the map :Unicode value(1)

                if (theUnicodeIndex != unicodeIndex)
                {
                    theMap = unicodeToByte[theUnicodeIndex];
                    unicodeIndex = theUnicodeIndex;

                    if (theMap == null)
                    {
                        //  stop encoding if this character cannot
                        // be encoded into the current character set

                        // put character back onto the buffer
                        inCharBuffer.Previous();
                        return nrOfCharsEncoded;
                    }
                }

                byte byteCode = theMap[theUnicodeCharacterIndex];

                if (byteCode == 0)
                {
                    //  stop encoding if this character cannot
                    // be encoded into the current character set

                    // put character back onto the buffer
                    inCharBuffer.Previous();
                    return nrOfCharsEncoded;
                }

                // A char that maps fine but lies in the other half stops the run here, and it is
                // not counted.
                if (CharacterConverter.GambleIsG0(byteCode))
                {
                    // add this char to the output stream
                    outByteBuffer.Append(byteCode);
                    nrOfCharsEncoded++;
                }
                else
                {
                    // stop encoding if this character cannot
                    // be encoded into the current character set

                    // put character back onto the buffer
                    inCharBuffer.Previous();
                    return nrOfCharsEncoded;                     
                }
            }
            return nrOfCharsEncoded;
        }

        /// <summary>
        /// Mirror of EncodeG0 for the G1 half. It stops at the first char whose byte fails the G1
        /// test.
        /// </summary>
        public override int EncodeG1(CharBuffer inCharBuffer, ByteBuffer outByteBuffer,bool personName)
        {
            // counts the number of chars of the input stream thaat
            // could be encoded, the return value of the functions
            int nrOfCharsEncoded = 0;

            // the map for encoding the characters
            byte[] theMap = null;

            // the map index of the current 
            int unicodeIndex = -1;


            while (inCharBuffer.NotAtEnd())
            {
                char inChar = inCharBuffer.Next();

                // check if this is a name, PN == person name:
                if (personName)
                {
                    // check for a component group separator 
                    // in a Person Name: ^ and a group separator: = 
                    if (inChar == '=' || inChar == '^')
                    {
                        // put character back onto the buffer
                        inCharBuffer.Previous();
                        return nrOfCharsEncoded;
                    }
                }
                #region charconv-doc

                // UnicodeCharacter , 16 bit unicode char        2    1
                //                                               00 00 000 000000000
                //                  Map Index                       --- lower 8 bits
                //                                                   -------- upper 8 bits
                //                  Map offset                             --------- lower 8 bits    

                #endregion
                int theUnicodeIndex      = (inChar >> 8) & 0xFF;   // the upper 8 bits index the maps: Unicode value(2)                                                                
                int theUnicodeCharacterIndex = inChar & 0xFF;          // the lower 8 bits index the map : Unicode value(1)

                if (theUnicodeIndex != unicodeIndex)
                {
                    theMap = unicodeToByte[theUnicodeIndex];
                    unicodeIndex = theUnicodeIndex;

                    if (theMap == null)
                    {
                        //  stop encoding if this character cannot
                        // be encoded into the current character set

                        // put character back onto the buffer
                        inCharBuffer.Previous();
                        return nrOfCharsEncoded;
                    }
                }

                byte byteCode = theMap[theUnicodeCharacterIndex];

                if (byteCode == 0)
                {
                    //  stop encoding if this character cannot
                    // be encoded into the current character set

                    // put character back onto the buffer
                    inCharBuffer.Previous();
                    return nrOfCharsEncoded;
                }
                if (CharacterConverter.GambleIsG1(byteCode))
                {
                    // add this char to the output stream
                    outByteBuffer.Append(byteCode);
                    nrOfCharsEncoded++;
                }
                else
                {
                    //  stop encoding if this character cannot
                    // be encoded into the current character set

                    // put character back onto the buffer
                    inCharBuffer.Previous();
                    return nrOfCharsEncoded;                    
                }
            }
            return nrOfCharsEncoded;
        }

        /// <summary>
        /// Decodes bytes until one has no mapping and leaves that byte unread. Returns the number
        /// of chars appended.
        /// </summary>
        public override int Decode(ByteBuffer inByteBuffer, CharBuffer outCharBuffer,bool separator,bool personName)
        {
            // counter for the numer of entries decoded
            int nrOfItemsDecoded = 0;

            while (inByteBuffer.NotAtEnd())
            {
                byte theByteCode = inByteBuffer.Next();

                // check if this is a separator(a value separator):
                if (separator)
                {
                    // When separator is set, a backslash is copied as-is and counted without a
                    // table lookup. This applies even if the table maps that byte to something
                    // else.
                    if (theByteCode == '\\')
                    {
                        outCharBuffer.Append('\\');
                        nrOfItemsDecoded++;
                        continue;
                    }                    
                }

                // check if this is a name, PN == person name:
                if (personName)
                {
                    // check for a component group separator 
                    // in a Person Name: ^ and a group separator: = 
                    if (theByteCode == '=' || theByteCode == '^')
                    {
                        // we could decode into a valid character, return
                        // put character back onto the buffer
                        inByteBuffer.Previous();
                        // A name separator is pushed back and not decoded, so the caller sees it
                        // as the next byte.
                        return nrOfItemsDecoded;
                    }
                }
            
                //decode the next character

                // index into the one dimensional array theByteToUnicode 
                // denotes the unicode char.

                int theCharIndex = CharacterConverterSingleByte.Index(theByteCode);

                // Index returns the byte unchanged, so byteToUnicode needs 256 entries to cover
                // bytes 0x80..0xFF.
                char outChar = byteToUnicode[theCharIndex]; 
            
                // check if character could be unicoded
                if (outChar == 0)
                {
                    // we could only partically decode stop decoding  
                    // put character back onto the buffer
                    inByteBuffer.Previous();
                    return nrOfItemsDecoded;
                }
                else
                {
                    // a character could be unicoded append this 
                    // character to the outputbuffer
                    outCharBuffer.Append(outChar);
                    nrOfItemsDecoded++;
                }            
            }
            return nrOfItemsDecoded;
        }        

        /// <summary>
        /// Decodes only while bytes pass IsG0. The first byte outside G0 is pushed back so the
        /// caller can handle an escape or switch to G1.
        /// </summary>
        public override int DecodeG0(ByteBuffer inByteBuffer, CharBuffer outCharBuffer,bool separator,bool personName)
        {
            // counter for the numer of entries decoded
            int nrOfItemsDecoded = 0;

            while (inByteBuffer.NotAtEnd())
            {
                byte theByteCode = inByteBuffer.Next();

                // The separator and person-name checks sit only in the G0 branch. Backslash, '^'
                // and '=' are all below 0x80.
                if (CharacterConverter.IsG0(theByteCode))
                {
                    // check if this is a separator(a value separator):
                    if (separator)
                    {
                        if (theByteCode == '\\')
                        {
                            outCharBuffer.Append('\\');
                            nrOfItemsDecoded++;
                            continue;
                        }                    
                    }

                    // check if this is a name, PN == person name:
                    if (personName)
                    {
                        // check for a component group separator 
                        // in a Person Name: ^ and a group separator: = 
                        if (theByteCode == '=' || theByteCode == '^')
                        {
                            // we could decode into a valid character, return
                            // put character back onto the buffer
                            inByteBuffer.Previous();
                            return nrOfItemsDecoded;
                        }
                    }

                    //decode the next character

                    // index into the one dimensional array theByteToUnicode 
                    // denotes the unicode char
                    int theCharIndex = CharacterConverterSingleByte.Index(theByteCode);

                    char outChar = byteToUnicode[theCharIndex];

                    // check if character could be unicoded
                    if (outChar == 0)
                    {
                        // a character could only be partically unicoded 
                        // put character back onto the buffer:
                        inByteBuffer.Previous();
                        return nrOfItemsDecoded;
                    }
                    else
                    {
                        // a character could be unicoded append this 
                        // character to the outputbuffer
                        outCharBuffer.Append(outChar);
                        nrOfItemsDecoded++;
                    }                    

                }
                else
                {

                    // the byteBuffer contains non-G0 chars
                    // currently processed
                    // put character back onto the buffer
                    inByteBuffer.Previous();
                    return nrOfItemsDecoded;
                }
            }
            return nrOfItemsDecoded;
        }

        /// <summary>
        /// G1 counterpart of DecodeG0. Backslash and name separators are not treated specially
        /// here.
        /// </summary>
        public override int DecodeG1(ByteBuffer inByteBuffer, CharBuffer outCharBuffer,bool separator,bool personName)
        {
            // counter for the numer of entries decoded
            int nrOfItemsDecoded = 0;

            while (inByteBuffer.NotAtEnd())
            {
                byte theByteCode = inByteBuffer.Next();

                if (CharacterConverter.IsG1(theByteCode))
                {                
                    //decode the next character

                    // index into the one dimensional array theByteToUnicode 
                    // denotes the unicode char
                    int theCharIndex = CharacterConverterSingleByte.Index(theByteCode);

                    char outChar = byteToUnicode[theCharIndex]; 

                    // check if character could be unicoded
                    if (outChar == 0)
                    {
                        // a character could only be partically unicoded 
                        // put character back onto the buffer:
                        inByteBuffer.Previous();
                        return nrOfItemsDecoded;
                    }
                    else
                    {
                        // a character could be unicoded append this 
                        // character to the outputbuffer
                        outCharBuffer.Append(outChar);
                        nrOfItemsDecoded++;
                    }                    
                             
                }
                else
                {
                    // the byteBuffer contains non-G1 chars
                    // currently processed
                    // put character back onto the buffer
                    inByteBuffer.Previous();                    
                    return nrOfItemsDecoded;
                }
            }
            return nrOfItemsDecoded;
        }
    
        /* 
         * the method index(tbyteCode) denotesthat the order of the
         * One dimensional array is not unicode but 
         * characterset based!!!!
         * 
         *  a Unicode charset is an one dimensional table like:
         * 
         *       INDEX  
         *  0     ' '
         *  1     '!'
         *  2     '\"'
         *  .
         *  .
         *  .
         * 31     '\177'         
         * 
         * The Unicode char is the index times the tbyteCode
         *  
        */ 

        internal static int Index(byte b)
        {
            // Identity mapping: the decode table is laid out by byte value, e.g. byte 0xE9 reads
            // byteToUnicode[0xE9].
            return (int) b;
        }
    }

    #endregion 

    #region CharacterConverterDoubleByte


    /// <summary>
    /// Implementation of the characterConverter for a double byte 
    /// character set 
    /// </summary>
    public class CharacterConverterDoubleByte : CharacterConverter
    {
        /// <summary>
        /// Encoding maps hold two bytes per char, so each non-null map has 512 entries. Offset (low
        /// byte * 2) holds the first byte and the next entry holds the second.
        /// </summary>
        private byte[][] unicodeToByte;
        /// <summary>
        /// Decoding table: the row is selected by Index(first byte) and the column by Index(second
        /// byte).
        /// </summary>
        private char[][] byteToUnicode;

        /// <summary>
        /// Constructor used by the "factory" - The CharacterSetEnumerator
        /// </summary>
        /// <param name="theMcsId"></param>
        /// <param name="theSupportsSeparator"></param>
        /// <param name="theG0Escape"></param>
        /// <param name="theG1Escape"></param>
        /// <param name="theG0ID"></param>
        /// <param name="theG1ID"></param>
        /// <param name="theDefinedTerm"></param>
        /// <param name="theDefinedTermWithCodeExtension"></param>
        protected internal CharacterConverterDoubleByte(
            int theMcsId,
            bool theSupportsSeparator,
            byte[] theG0Escape,
            byte[] theG1Escape,
            int theG0ID,
            int theG1ID,
            string theDefinedTerm,
            string theDefinedTermWithCodeExtension)
            : base(theMcsId,
                theSupportsSeparator,
                theG0Escape,
                theG1Escape,
                theG0ID,
                theG1ID,
                theDefinedTerm,
                theDefinedTermWithCodeExtension)
        {}

        internal virtual void SetTables(byte[][] theUnicodeToByte, char[][] theByteToUnicode)
        {
            this.unicodeToByte = theUnicodeToByte;
            this.byteToUnicode = theByteToUnicode;
        }

        /// <summary>
        /// Classifies by the first byte only. A zero first byte means not encodable.
        /// </summary>
        public override CharacterConverter.EncodingConstants CanEncode(char c)
        {       
            // a double byte charset can always be encoded to G0 or G1
            // if the UnicodeByte map provides an character map for the
            // (first part of the) unicodeChar 

            // #################################################
            // Implementation info: the lower and upper bytes index
            // two one diemnsional tables a[256]~ a byte. The lower byte
            // index(0xFF) into a half word (ie 2 bytes)
            // ################################################################

            // UnicodeCharacter , 16 bit unicode char        2    1
            //                                               00 00 000 000000000
            //                  Map index                        --- lower 8 bits
            //                                                   -------- upper 8 bits
            //                  map offset                             --------- lower 8 bits    

            int unicodeIndex = (c >> 8) & 0xFF;       // index into the map :  Unicode value(2)
            // Example: U+4E00 uses map 0x4E, offsets 0 and 1. U+4EFF uses offsets 510 and 511.
            int unicodeCharacterIndex = (c & 0xFF) * 2; // start of two bytes

            byte[] theMap = unicodeToByte[unicodeIndex];
            if (theMap == null)
            {
                return CharacterConverter.EncodingConstants.EncodedToUnknown;
            }

            byte theByteCode = theMap[unicodeCharacterIndex];
            if (theByteCode == 0)
            {
                return CharacterConverter.EncodingConstants.EncodedToUnknown;
            }

            if (theByteCode < 128)
            {
                return CharacterConverter.EncodingConstants.EncodedToG0;
            }
            else
            {
                return CharacterConverter.EncodingConstants.EncodedToG1;
            }
        }

        /// <summary>
        /// Each encoded char appends two bytes, but the return value counts chars, so it is half
        /// the bytes written.
        /// </summary>
        public override int Encode(CharBuffer inCharBuffer, ByteBuffer outByteBuffer,bool personName)
        {
            // counts the number of chars of the input stream thaat
            // could be encoded, the return value of the functions
            int nrOfCharsEncoded = 0;

            // the map for encoding the characters
            byte[] theMap = null;

            // the map index of the map
            int unicodeIndex = -1;

            while (inCharBuffer.NotAtEnd())
            {
                char inChar = inCharBuffer.Next();

                // check if this is a name, PN == person name:
                if (personName)
                {
                    // check for a component group separator 
                    // in a Person Name: ^ and a group separator: = 
                    if (inChar == '^' || inChar == '=')
                    {
                        // put character back onto the buffer
                        inCharBuffer.Previous();
                        return nrOfCharsEncoded;
                    }
                }

                #region charconv-doc

                // #################################################
                // Implementation info: the lower and upper bytes index
                // two one diemnsional tables a[256]~ a byte. The
                // uppen byte index(>>8) selects the table to be used
                // for the lower byte index(0xFF) into a half word (ie 2 bytes)
                // ####################################################################################

                // UnicodeCharacter , 16 bit unicode char        2    1
                //                                               00 00 000 000000000
                //                  Map Index                       --- lower 8 bits
                //                                                   -------- upper 8 bits
                //                  Map offset                             --------- lower 8 bits    

                #endregion
                int theUnicodeIndex      =  (inChar >> 8) & 0xFF;     // the upper 8 bits index the maps: Unicode value(2)
                // The multiply by 2 selects the pair, so the map must be at least 512 entries
                // long.
                int theUnicodeCharacterIndex = (inChar & 0xFF) * 2;   // the lower 8 bits index the map: Unicode value(1)
                // index returns two bytes
                if (theUnicodeIndex != unicodeIndex)
                {
                    theMap = unicodeToByte[theUnicodeIndex];
                    unicodeIndex = theUnicodeIndex;

                    if (theMap == null)
                    {
                        //  stop encoding if this character cannot
                        // be encoded into the current character set

                        // put character back onto the buffer
                        inCharBuffer.Previous();
                        return nrOfCharsEncoded;
                    }
                }

                // Only the first byte is tested for zero. The second byte is written as stored.
                byte byteCode0 = theMap[theUnicodeCharacterIndex];
                byte byteCode1 = theMap[theUnicodeCharacterIndex + 1];

                if (byteCode0 == 0)
                {
                    //  stop encoding if this character cannot
                    // be encoded into the current character set

                    // put character back onto the buffer
                    inCharBuffer.Previous();
                    return nrOfCharsEncoded;
                }

                // add this char to the output stream
                outByteBuffer.Append(byteCode0);
                outByteBuffer.Append(byteCode1);
                nrOfCharsEncoded++;

            }

            return nrOfCharsEncoded;
        } 

        /// <summary>
        /// Accepts a char only if both of its bytes pass the G0 test. Otherwise the char is pushed
        /// back and the run ends.
        /// </summary>
        public override int EncodeG0(CharBuffer inCharBuffer, ByteBuffer outByteBuffer,bool personName)
        {
	        // counts the number of chars of the input stream thaat
            // could be encoded, the return value of the functions
            int nrOfCharsEncoded = 0;

            // the map for encoding the characters
            byte[] theMap = null;

            // the map index of the current
            int unicodeIndex = -1;

            while (inCharBuffer.NotAtEnd())
            {
                char inChar = inCharBuffer.Next();

                // check if this is a name, PN == person name:
                if (personName)
                {
                    // check for a component group separator 
                    // in a Person Name: ^ and a group separator: = 
                    if (inChar == '^' || inChar == '=')
                    {
                        // put character back onto the buffer
                        inCharBuffer.Previous();
                        return nrOfCharsEncoded;
                    }
                }

                #region charconv-doc

                // 	################################################
                // Implementation info: the lower and upper bytes index
                // two one dimensional tables a[256]~ a byte. The
                // uppen byte index(>>8) selects the table to be used
                // for the lower byte index(0xFF) into a half word (ie 2 bytes)
                // ################################################################

                // UnicodeCharacter , 16 bit unicode char        2    1
                //                                               00 00 000 000000000
                //                  Map Index                       --- lower 8 bits
                //                                                   -------- upper 8 bits
                //                  Map offset                             --------- lower 8 bits    
                #endregion
                int theUnicodeIndex      = (inChar >> 8) & 0xFF;    // the upper 8 bits index the maps: Unicode value(2)                                                                
                int theUnicodeCharacterIndex = (inChar & 0xFF) * 2;      // the lower 8 bits index the map :Unicode value(1)

                if (theUnicodeIndex != unicodeIndex)
                {
                    theMap      = unicodeToByte[theUnicodeIndex];
                    unicodeIndex = theUnicodeIndex;

                    if (theMap == null)
                    {
                        //  stop encoding if this character cannot
                        // be encoded into the current character set

                        // put character back onto the buffer
                        inCharBuffer.Previous();
                        return nrOfCharsEncoded;
                    }
                }

                byte byteCode0 = theMap[theUnicodeCharacterIndex];
                byte byteCode1 = theMap[theUnicodeCharacterIndex + 1];

                if (byteCode0 == 0)
                {
                    //  stop encoding if this character cannot
                    // be encoded into the current character set

                    // put character back onto the buffer
                    inCharBuffer.Previous();
                    return nrOfCharsEncoded;
                }

                // Both halves must lie in G0, because a pair split across G0 and G1 cannot be
                // written under one designation.
                if (CharacterConverter.GambleIsG0(byteCode0) &&
                    CharacterConverter.GambleIsG0(byteCode1))
                {                    
                    // add this char to the output stream
                    outByteBuffer.Append(byteCode0);
                    outByteBuffer.Append(byteCode1);
                    nrOfCharsEncoded++;
                }
                else
                {
                    // stop encoding if this character cannot
                    // be encoded into the current character set

                    // put character back onto the buffer
                    inCharBuffer.Previous();
                    return nrOfCharsEncoded;                    
                }
            }            
            return nrOfCharsEncoded;
        }

        /// <summary>
        /// G1 counterpart of EncodeG0. Both bytes must pass the G1 test.
        /// </summary>
        public override int EncodeG1(CharBuffer inCharBuffer, ByteBuffer outByteBuffer,bool personName)
        {
	        // counts the number of chars of the input stream thaat
            // could be encoded, the return value of the functions
            int nrOfCharsEncoded = 0;

            // the map for encoding the characters
            byte[] theMap = null;

            // the map index of the current 
            int unicodeIndex = -1;


            while (inCharBuffer.NotAtEnd())
            {
                char inChar = inCharBuffer.Next();

                // check if this is a name, PN == person name:
                if (personName)
                {
                    // check for a component group separator 
                    // in a Person Name: ^ and a group separator: = 
                    if (inChar == '^' || inChar == '=')
                    {
                        // put character back onto the buffer
                        inCharBuffer.Previous();
                        return nrOfCharsEncoded;
                    }
                }
                #region charconv-doc

                // ################################################
                // Implementation info: the lower and upper bytes index
                // two one dimensional tables a[256]~ a byte. The
                // uppen byte index(>>8) selects the table to be used
                // for the lower byte index(0xFF) into a half word (ie 2 bytes)
                // #############################################################

                // UnicodeCharacter , 16 bit unicode char        2    1
                //                                               00 00 000 000000000
                //                  Map Index                       --- lower 8 bits
                //                                                   -------- upper 8 bits
                //                  Map offset                             --------- lower 8 bits    

                #endregion
                int theUnicodeIndex      = (inChar >> 8) & 0xFF;   // the upper 8 bits index the maps: Unicode value(2)                                                                
                int theUnicodeCharacterIndex = (inChar & 0xFF) * 2;    // the lower 8 bits index the map : Unicode value(1)

                if (theUnicodeIndex != unicodeIndex)
                {
                    theMap = unicodeToByte[theUnicodeIndex];
                    unicodeIndex = theUnicodeIndex;

                    if (theMap == null)
                    {
                        //  stop encoding if this character cannot
                        // be encoded into the current character set

                        // put character back onto the buffer
                        inCharBuffer.Previous();
                        return nrOfCharsEncoded;
                    }
                }

                byte byteCode0 = theMap[theUnicodeCharacterIndex];
                byte byteCode1 = theMap[theUnicodeCharacterIndex + 1];

                if (byteCode0 == 0)
                {
                    //  stop encoding if this character cannot
                    // be encoded into the current character set

                    // put character back onto the buffer
                    inCharBuffer.Previous();
                    return nrOfCharsEncoded;
                }

                if (CharacterConverter.GambleIsG1(byteCode0) &&
                    CharacterConverter.GambleIsG1(byteCode1))
                {
                    // add this char to the output stream
                    outByteBuffer.Append(byteCode0);
                    outByteBuffer.Append(byteCode1);
                    nrOfCharsEncoded++;
                }
                else
                {
                    //  stop encoding if this character cannot
                    // be encoded into the current character set

                    // put character back onto the buffer
                    inCharBuffer.Previous();
                    return nrOfCharsEncoded;                    
                }
            }

            return nrOfCharsEncoded;
        }
        
        /// <summary>
        /// Decodes byte pairs. The separator and personName flags are not looked at here.
        /// </summary>
        public override int Decode(ByteBuffer inByteBuffer, CharBuffer outCharBuffer, bool separator,bool personName)
        {
            // counter for the numer of entries 
            int nrOfItemsDecoded = 0;

            char[] theByteToUnicodeMap = null;            
            int byteToUnicodeMapIndex = -1;

            while (inByteBuffer.NotAtEnd())
            {

                // two byte are read
                byte byteCode0 = inByteBuffer.Next();

                // An odd trailing byte is pushed back and the loop ends. That byte stays unread
                // and is not counted.
                if (inByteBuffer.AtEnd())
                {
                    inByteBuffer.Previous();
                    break;
                }

                // Index maps 0x21..0x7E and 0xA1..0xFE both to 1..94, so G0 and G1 pairs share one
                // table.
                byte byteCode1 = inByteBuffer.Next();

                // the i-th row and j-th column of theByteToUnicode map 
                // denotes the unicode char

                int theByteToUnicodeMapIndex =  CharacterConverterDoubleByte.Index(byteCode0);
                int theCharIndex             =  CharacterConverterDoubleByte.Index(byteCode1);

                //move new byte(s) to unicode conversion process
                if (byteToUnicodeMapIndex != theByteToUnicodeMapIndex)
                {
                    // in cases of special chars like escape, and non existing chars the
                    // map will be nonmodified
                    
                    // if the wrong byte is send to the unicode converter this for a 
                    // doublebyte char this will result into a map == null

                    // Example: escape is recognised as a double byte char i.e. 28 00, whereas in 
                    // fact you decode 28 in preceding call.

                    theByteToUnicodeMap = byteToUnicode[theByteToUnicodeMapIndex];

                    //check iif the map exists
                    if (theByteToUnicodeMap == null)
                    {
                        //  stop unicode conversion if this character cannot
                        // be converterd : return to start on this byte(theByteCode)

                        // put character back onto the buffer
                        inByteBuffer.Previous();
                        inByteBuffer.Previous();
                        return nrOfItemsDecoded;
                    }
                }

                // Columns are indexed by Index(byteCode1), e.g. pair 0x30 0x21 reads row 16,
                // column 1.
                char theChar = theByteToUnicodeMap[theCharIndex];

                if (theChar == 0)
                {
                    // stop converting if this character is cannot
                    // be unicodeconverted : ;  :  return to start on this byte(theByteCode)

                    // put character back onto the buffer
                    inByteBuffer.Previous();
                    inByteBuffer.Previous();
                    return nrOfItemsDecoded;
                }

                // decoding impementation:

                // if the inChar cannot be decoded into a valid byte
                // stop decoding.                
                outCharBuffer.Append(theChar);
                // Counts one per decoded char, so two bytes produce a count of 1.
                nrOfItemsDecoded++;      
            }
            return nrOfItemsDecoded;
        }        

        /// <summary>
        /// Decodes pairs only while both bytes pass IsG0. A mixed pair is pushed back whole.
        /// </summary>
        public override int DecodeG0(ByteBuffer inByteBuffer, CharBuffer outCharBuffer, bool separator,bool personName)
        {            
            // counter for the numer of entries 
            int nrOfItemsDecoded = 0;

            char[] theByteToUnicodeMap = null;
            int byteToUnicodeMapIndex = -1;

            while (inByteBuffer.NotAtEnd())
            {

                // two byte are read
                byte byteCode0 = inByteBuffer.Next();

                if (inByteBuffer.AtEnd())
                {
                    inByteBuffer.Previous();
                    break;
                }

                byte byteCode1 = inByteBuffer.Next();

                // check if both bytes are in the G0 range
                if (CharacterConverter.IsG0(byteCode0) &&
                    CharacterConverter.IsG0(byteCode1))
                {
                    // the i-th index and count of the byteToUnicode map 
                    // denotes the unicode char

                    int theByteToUnicodeMapIndex = CharacterConverterDoubleByte.Index(byteCode0);
                    int theCharIndex             = CharacterConverterDoubleByte.Index(byteCode1);

                    //move new byte(s) to unicode conversion process
                    if (byteToUnicodeMapIndex != theByteToUnicodeMapIndex)
                    {
                        // maps involvement, i.e contruction with map-switching sentences
                        theByteToUnicodeMap = byteToUnicode[theByteToUnicodeMapIndex];
                        byteToUnicodeMapIndex = theByteToUnicodeMapIndex;
                        
                        //check iif the map exists
                        if (theByteToUnicodeMap == null)
                        {
                            //  stop unicode conversion if this character index and count cannot
                            // be converterd : return to start on this byte(theByteCode)

                            // put character back onto the buffer
                            inByteBuffer.Previous();
                            inByteBuffer.Previous();
                            return nrOfItemsDecoded;
                        }
                    }

                    char theChar = theByteToUnicodeMap[theCharIndex];

                    if (theChar == 0)
                    {
                        // stop converting if this character is cannot be unicodeconverted
                        // and return to the start on this byte(theByteCode)
                        // put character back onto the buffer

                        inByteBuffer.Previous();
                        inByteBuffer.Previous();
                        return nrOfItemsDecoded;
                    }

                    // decoding impementation:

                    // if the byteCode0-1 cannot be unicode decoded
                    // escape the decoding
                    outCharBuffer.Append(theChar);
                    // This branch adds 1 per decoded char, as Decode and DecodeG1 do.
                    nrOfItemsDecoded++;      
                } 
                else
                {                    
                    // the byteBuffer contains non-G0 chars
                    // put character back onto the buffer
                    inByteBuffer.Previous();
                    inByteBuffer.Previous();                    
                    return nrOfItemsDecoded;
                }

            }
            return nrOfItemsDecoded;
        }

        /// <summary>
        /// G1 counterpart of DecodeG0. Both bytes must pass IsG1.
        /// </summary>
        public override int DecodeG1(ByteBuffer inByteBuffer, CharBuffer outCharBuffer, bool separator,bool personName)
        {
            // counter for the numer of entries 
            int nrOfItemsDecoded = 0;

            char[] theByteToUnicodeMap = null;
            int byteToUnicodeMapIndex = -1;

            while (inByteBuffer.NotAtEnd())
            {

                // two byte are read
                byte byteCode0 = inByteBuffer.Next();

                if (inByteBuffer.AtEnd())
                {
                    inByteBuffer.Previous();
                    break;
                }

                byte byteCode1 = inByteBuffer.Next();

                // check if both bytes are in the G1 range
                if (CharacterConverter.IsG1(byteCode0) &&
                    CharacterConverter.IsG1(byteCode1))
                {
                    // the i-th row and count of the byteToUnicode map 
                    // denotes the unicode char

                    int theByteToUnicodeMapIndex = CharacterConverterDoubleByte.Index(byteCode0);
                    int theCharIndex       = CharacterConverterDoubleByte.Index(byteCode1);

                    //move new byte(s) to unicode conversion process
                    if (byteToUnicodeMapIndex!= theByteToUnicodeMapIndex)
                    {
                        // maps involvement, i.e contruction with map-switching sentences
                        theByteToUnicodeMap = byteToUnicode[theByteToUnicodeMapIndex];
                        
                        //check iif the map exists
                        if (theByteToUnicodeMap == null)
                        {
                            //  stop unicode conversion if this character cannot
                            // be converterd : return to start on this byte(theByteCode)

                            // put character back onto the buffer
                            inByteBuffer.Previous();
                            inByteBuffer.Previous();
                            return nrOfItemsDecoded;
                        }
                    }

                    char theChar = theByteToUnicodeMap[theCharIndex];
                    if (theChar == 0)
                    {
                        // stop converting if this byte(theByteCode) is cannot
                        // be unicodeconverted : ;  :  return to start on this byte(theByteCode)
                        // put character back onto the buffer

                        inByteBuffer.Previous();
                        inByteBuffer.Previous();
                        return nrOfItemsDecoded;
                    }

                    // decoding impementation:

                    // if the inChar cannot be decoded into a valid byte
                    // stop decoding.                
                    outCharBuffer.Append(theChar);
                    nrOfItemsDecoded++;      
                }
                else
                {
                    // the byteBuffer contains non-G1 chars
                    // put character back onto the buffer
                    inByteBuffer.Previous();                    
                    inByteBuffer.Previous();     
                    return nrOfItemsDecoded;
                }
            }
            return nrOfItemsDecoded;
        }
    
        /* 
         * the method index(tbyteCode) denotes the i-th row of the 
         * One dimensional array (2 dim array in total) is not unicode but 
         * characterset based!!!!
         * 
         *  a Unicode charset is an one dimensional table like:
         * 
         *       INDEX  
         *  0     ' '
         *  1     '!'
         *  2     '\"'
         *  .
         *  .
         *  .
         * 31     '\177'         
         * 
         * The Unicode char is denoted by the i,j - th and j+1 - th element
         * of the two dim array
         * 
         * begin row
         * B ('A' -32) = ROW := index ('A')
         * i-th row is denoted by B 
         * 
         * end row
         * E ('Z' -32) = ROW := index ('Z')
         * i-th row is denoted by E 
         * 
         * on overflow of the one dim part of the map : next map 
         * 
         * j-th column is denoted by bytecode % j = COULMN := index (bytecode)
         * 
         * and the next byte is denoted by:
         * 
         * j+1-th COLUMN := INDEX(bytecode) % (j+1)
         *  
        */ 

        internal static int Index(byte b)
        {
            // Strips the high bit and subtracts 32. Example: 0x21 and 0xA1 both give 1, 0x7E and
            // 0xFE give 94, and 0x20 gives 0.
            return (b & 0x7F) - 32;
        }
    }

    #endregion

    #region CharacterConverterMultiByte
 
    /// <summary>
    /// Implementation of the characterConverter for a MultiByte character set 
    /// </summary>
    public class CharacterConverterMultiByte : CharacterConverter
    {
        /// <summary>
        /// Created on first use by TargetEncoding and then reused for the lifetime of the
        /// converter.
        /// </summary>
        private Encoding targetEncoding;

        /// <summary>
        /// Constructor used by the "factory" - The CharacterSetEnumerator
        /// </summary>
        /// <param name="theMcsId"></param>
        /// <param name="theSupportsSeparator"></param>
        /// <param name="theG0Escape"></param>
        /// <param name="theG1Escape"></param>
        /// <param name="theG0ID"></param>
        /// <param name="theG1ID"></param>
        /// <param name="theDefinedTerm"></param>
        /// <param name="theDefinedTermWithCodeExtension"></param>
        protected internal CharacterConverterMultiByte(
            int theMcsId,
            bool theSupportsSeparator,
            byte[] theG0Escape,
            byte[] theG1Escape,
            int theG0ID,
            int theG1ID,
            string theDefinedTerm,
            string theDefinedTermWithCodeExtension)
            : base(theMcsId,
                theSupportsSeparator,
                theG0Escape,
                theG1Escape,
                theG0ID,
                theG1ID,
                theDefinedTerm,
                theDefinedTermWithCodeExtension)
        {
        }

        /// <summary>
        /// Resolves DefinedTerm through Encoding.GetEncoding. A name that the platform does not
        /// know throws on first use, not at construction.
        /// </summary>
        private Encoding TargetEncoding
        {
            get
            {
                if (this.targetEncoding == null)
                {
                    string theEncoding = DefinedTerm;

                    // Special case: the defined term ISO_IR 192 denotes UTF-8
                    if (String.Compare(theEncoding, "ISO_IR 192", true, System.Globalization.CultureInfo.InvariantCulture) == 0) 
                    {
                        theEncoding = "UTF-8";
                    }
                    this.targetEncoding = Encoding.GetEncoding(theEncoding);
                }
                return this.targetEncoding;
            }
        }

        #region Overriden methods

        /// <summary>
        /// This is the load method to initialize the contents of the maps. Here, the function 
        /// the common map is loaded converting the ASCII part of the unicode
        /// </summary>
        public override void Load()
        {
            // Only the shared entries are loaded. Actual conversion goes through TargetEncoding,
            // not tables.
            CharacterConverterBasics.AddUnicodeConverterEntryForAll(this);
        }

        public override CharacterConverter.EncodingConstants CanEncode(char c)
        {
            // Every char is reported as multi-byte. No G0/G1 split is made for these sets.
            return CharacterConverter.EncodingConstants.EncodedToMultiByte;
        }

        /// <summary>
        /// Converts the whole buffer in one call and clears it. personName is ignored, so '^' and
        /// '=' are encoded with the rest.
        /// </summary>
        public override int Encode(CharBuffer inCharBuffer, ByteBuffer outByteBuffer,bool personName)
        {
            int nrOfCharsEncoded = 0;
            byte[] multibyte = this.TargetEncoding.GetBytes(inCharBuffer.String);
            if (multibyte != null)
            {
                inCharBuffer.Clear();
                outByteBuffer.Append(multibyte);
                // Unlike the table converters, the count returned here is bytes written, not chars
                // consumed.
                nrOfCharsEncoded = multibyte.Length;                    
            }

            return nrOfCharsEncoded;
        }

        /// <summary>
        /// These sets have no G0/G1 halves, so callers must use Encode and Decode only.
        /// </summary>
        public override int EncodeG0(CharBuffer inCharBuffer, ByteBuffer outByteBuffer,bool personName)
        {
            throw new FailException("Encode G0 cannot be called for MultiByte Converter");
        }

        public override int EncodeG1(CharBuffer inCharBuffer, ByteBuffer outByteBuffer,bool personName)
        {
            throw new FailException("Encode G1 cannot be called for MultiByte Converter");
        
        }

        /// <summary>
        /// Decodes all bytes in the buffer at once and returns the number of chars produced. The
        /// separator and personName flags are ignored.
        /// </summary>
        public override int Decode(ByteBuffer inByteBuffer, CharBuffer outCharBuffer, bool separator,bool personName)
        {
            int nrOfItemsDecoded = 0;
            string s = this.TargetEncoding.GetString(inByteBuffer.GetBytes());
            if (s != null)
            {
                outCharBuffer.Append(s.ToCharArray());		    
                nrOfItemsDecoded = s.Length;
            }
            return nrOfItemsDecoded;
        }        

        public override int DecodeG0(ByteBuffer inByteBuffer, CharBuffer outCharBuffer, bool separator,bool personName)
        {
            throw new FailException("Decode G0 cannot be called for MultiByte Converter");            
        }

        public override int DecodeG1(ByteBuffer inByteBuffer, CharBuffer outCharBuffer, bool separator,bool personName)
        {
            throw new FailException("Decode G1 cannot be called for MultiByte Converter");            
        }
        #endregion
    }

    #endregion

    #region CharacterConverterDelegateSimple


    /// <summary>
    /// ASCII-only fallback converter with no escape sequences and no defined terms. It is
    /// identified by CharacterConverterBasics.nrOfCharsets and G0 id 6.
    /// </summary>
    public class CharacterConverterSimple : CharacterConverter
    {
        /// <summary>
        /// Constructor used by the "factory" - The CharacterSetEnumerator
        /// </summary>
        protected internal CharacterConverterSimple() :
            base(CharacterConverterBasics.nrOfCharsets,
                true,
                null, null, 6, 0,
                null,null)
        {
            // Only this converter turns on padding support in the code shown.
            this.supportsPadding = true;
        }
        public override CharacterConverter.EncodingConstants CanEncode(char c)
        {
            // Control chars below a space and anything from 0x80 upward are rejected, including
            // tab, CR and LF.
            if (' ' <= c && c < 0x80)
            {
                return CharacterConverter.EncodingConstants.EncodedToG0;
            }
            return CharacterConverter.EncodingConstants.EncodedToUnknown;
        }

        public override int Encode(CharBuffer inCharBuffer, ByteBuffer outByteBuffer,bool personName)
        {
            // counts the number of chars of the input stream thaat
            // could be encoded, the return value of the functions
            int nrOfCharsEncoded = 0;
        
            while (inCharBuffer.NotAtEnd())
            {
                char inChar = inCharBuffer.Next();
                // The same range as CanEncode, so each accepted char fits in one byte unchanged.
                if (' ' <= inChar && inChar < 0x80)
                {
                    outByteBuffer.Append((Byte)inChar);
                    nrOfCharsEncoded++;
                }
                else
                {
                    // The rejected char is pushed back for the caller, as in the table converters.
                    inCharBuffer.Previous();
                    return nrOfCharsEncoded;
                }
            }
            return nrOfCharsEncoded;
        }

        public override int EncodeG0(CharBuffer inCharBuffer, ByteBuffer outByteBuffer,bool personName)
        {
            return Encode(inCharBuffer, outByteBuffer,personName);
        }

        /// <summary>
        /// There is no G1 half here, so nothing is ever consumed or written.
        /// </summary>
        public override int EncodeG1(CharBuffer inCharBuffer, ByteBuffer outByteBuffer,bool personName)
        {
            return 0;
        }


        /// <summary>
        /// Same 0x20..0x7F range as Encode. Any other byte ends the run and stays unread.
        /// </summary>
        public override int Decode(ByteBuffer inByteBuffer, CharBuffer outCharBuffer,bool separator,bool personName)
        {
            // counter for the numer of entries decoded
            int nrOfItemsDecoded = 0;

            while (inByteBuffer.NotAtEnd())
            {
                byte theByteCode = inByteBuffer.Next();
                if (0x20 <= theByteCode && theByteCode < 0x80)
                {
                    outCharBuffer.Append((char)theByteCode);
                    nrOfItemsDecoded++;
                }
                else
                {
                    inByteBuffer.Previous();
                    return nrOfItemsDecoded;
                }
            }
            return nrOfItemsDecoded;
        }
        

        public override int DecodeG0(ByteBuffer inByteBuffer, CharBuffer outCharBuffer,bool separator,bool personName)
        {
            return Decode(inByteBuffer, outCharBuffer,separator,personName);
        }

        public override int DecodeG1(ByteBuffer inByteBuffer, CharBuffer outCharBuffer,bool separator,bool personName)
        {
            // Always returns 0 and leaves the buffer untouched.
            return 0;
        }
    }

    #endregion
}

using System;
using System.Text;
using Zentevik.EvvaVex.Private.Base.Utilities.Caching;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Exceptions;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
    /// <summary>
    /// Converts characters between Unicode and 'Multi Char Standard' encoding.
    /// </summary>
    public abstract class CharacterConverter
    {
        #region Constants

        /// <summary>
        /// Escape character.
        /// </summary>
        public const byte escapeByte = 27;
        /// <summary>
        /// Line feed character.
        /// </summary>
        public const byte lineFeedByte = 10;
        /// <summary>
        /// Carriage return character.
        /// </summary>
        public const byte carriageReturnByte = 13;
        /// <summary>
        /// Form feed character.
        /// </summary>
        public const byte formFeedByte = 12;
        /// <summary>
        /// BackSlash ('\\') separator in G0 when no other character set
        /// is in G1 (vector in multi-valued attributes).
        /// </summary>
        public const byte separatorByte = 92;
        /// <summary>
        /// Caret ('&#94;') separator (Name Components separator) in G0
        /// when character sets with code extension are in use.
        /// </summary>
        public const byte pnComponentByte = 94;
        /// <summary>
        /// Equals Sign ('=') separator (used to separate three different character groups of a name).
        /// </summary>
        public const byte pnGroupByte = 61;
        /// <summary>
        /// BackSlash ('\\') separator (vector in multi-valued attributes).
        /// </summary>
        public const char separator = '\\';
        /// <summary>
        /// Yen character.
        /// </summary>
        public const char yen = '\u00a5';
        /// <summary>
        /// Overline character.
        /// </summary>
        public const char overline = '\u203e';
        /// <summary>
        /// Tilde character.
        /// </summary>
        public const char tilde = '~';
        /// <summary>
        /// Caret ('&#94;') separator (Name Components separator) in G0 when character sets
        /// with code extension are in use.
        /// </summary>
        public const char pnComponent = '^';
        /// <summary>
        /// Equals Sign ('=') separator (used to separate three different character groups of a name).
        /// </summary>
        public const char pnGroup = '=';
        /// <summary>
        /// Line feed character.
        /// </summary>
        public const char lineFeed = '\n';
        /// <summary>
        /// Carriage return character.
        /// </summary>
        public const char carriageReturn = '\r';
        /// <summary>
        /// Form feed character.
        /// </summary>
        public const char formFeed = '\u000C';

        /// <summary>
        /// Result of checking where a character can be encoded.
        /// </summary>
        public enum EncodingConstants
        {
            /// <summary>
            /// Unknown.
            /// </summary>
            EncodedToUnknown,
            /// <summary>
            /// G0.
            /// </summary>
            EncodedToG0,
            /// <summary>
            /// G1.
            /// </summary>
            EncodedToG1,
            /// <summary>
            /// Multi byte.
            /// </summary>
            EncodedToMultiByte,
            /// <summary>
            /// Not encodable by the converter: the same value as EncodedToUnknown.
            /// </summary>
            NotEncoded = EncodedToUnknown
        }

        /// <summary>
        /// Result of CanEncode for a character this converter cannot encode.
        /// </summary>
        public const EncodingConstants Inconvertible = EncodingConstants.EncodedToUnknown;

        /// <summary>
        /// Contains current G0 and G1 character sets.
        /// </summary>
        public class Set
        {
            /// <summary>
            /// Current G0 character converter.
            /// </summary>
            public CharacterConverter g0;
            /// <summary>
            /// Current G1 character converter.
            /// </summary>
            public CharacterConverter g1;
        }

        #endregion

        #region Member variables

        /// <summary>
        /// Gets the first 8 bits of a character.
        /// </summary>
        /// <param name="c">
        /// character to be converted.
        /// </param>
        /// <returns>8 bit value of this character</returns>
        public static int Index2(char c)
        {
            return c & 0xff;
        }

        /// <summary>
        /// Gets the second 8 bits of a character.
        /// </summary>
        /// <param name="c">
        /// character to be converted.
        /// </param>
        /// <returns>8 bit value of this character</returns>
        public static int Index1(char c)
        {
            return (c >> 8) & 0xff;
        }

        /// <summary>
        /// Checks if the byte is in G0.
        /// </summary>
        /// <param name="b">
        /// <see langword="byte"/> to check.
        /// </param>
        public static bool IsG0(byte b)
        {
            // Strict G0 test: 0x20..0x7F, so control bytes such as ESC (27), LF (10), CR (13) and
            // FF (12) are never treated as G0 graphics.
            return ((b >= 32) && (b < 128));
        }

        /// <summary>
        /// Checks if the byte is in G1.
        /// </summary>
        /// <param name="b">
        /// <see langword="byte"/> to check.
        /// </param>
        public static bool IsG1(byte b)
        {
            // Strict G1 test: 0xA0..0xFF; the range 0x80..0x9F is excluded here but accepted by
            // GambleIsG1.
            return (b >= 160);
        }

        /// <summary>
        /// Gambles if the byte is in G1.
        /// </summary>
        /// <param name="b">
        /// <see langword="byte"/> to check.
        /// </param>
        public static bool GambleIsG1(byte b)
        {
            // Looser test than IsG1: every byte with the high bit set counts, including
            // 0x80..0x9F.
            return (b >= 128);
        }

        /// <summary>
        /// Gambles if the byte is in G0.
        /// </summary>
        /// <param name="b">
        /// <see langword="byte"/> to check.
        /// </param>
        public static bool GambleIsG0(byte b)
        {
            // Looser test than IsG0: control bytes below 32 are also counted as G0.
            return (b < 128);
        }

        /// <summary>
        /// Gets the id in the charactersetNames array.
        /// </summary>
        public virtual int McsId
        {
            get { return mcsId; }
        }

        /// <summary>
        /// Gets the id in the charactersetNames array as bit.
        /// </summary>
        public virtual int McsIdAsBit
        {
            get { return mcsIdAsBit; }
        }

        /// <summary>
        /// Checks if this <see cref="CharacterConverter"/> is loaded (if definition is loaded in memory).
        /// </summary>
        public virtual bool IsLoaded
        {
            get { return charSetLoaded; }
        }

        /// <summary>
        /// Checks if this <see cref="CharacterConverter"/> supports the separator.
        /// </summary>
        public virtual bool SupportsSeparator
        {
            get { return supportsSeparator; }
        }

        /// <summary>
        /// Checks if this <see cref="CharacterConverter"/> supports the padding byte (0x20).
        /// </summary>
        public virtual bool SupportsPadding
        {
            get { return supportsPadding; }
        }

        /// <summary>
        /// Gets the escape byte-array for G0.
        /// </summary>
        public virtual byte[] G0Escape
        {
            get { return g0Escape; }
        }

        /// <summary>
        /// Gets the escape byte-array for G1.
        /// </summary>
        public virtual byte[] G1Escape
        {
            get { return g1Escape; }
        }

        /// <summary>
        /// Gets the ID for G0.
        /// </summary>
        public virtual int G0Id
        {
            get { return g0Id; }
        }

        /// <summary>
        /// Gets the ID for G1.
        /// </summary>
        public virtual int G1Id
        {
            get { return g1Id; }
        }

        /// <summary>
        /// Gets the 'Specific Character Set (CS) Defined Term' (without CE) for this <see cref="CharacterConverter"/>.
        /// </summary>
        public virtual string DefinedTerm
        {
            get { return definedTerm; }
        }

        /// <summary>
        /// Gets the 'Specific Character Set (CS) Defined Term' (with CE) for this <see cref="CharacterConverter"/>.
        /// </summary>
        public virtual string DefinedTermWithCE
        {
            get { return definedTermWithCodeExtension; }
        }

        /// <summary>
        /// Name of the character set in the charactersetNames array.
        /// </summary>
        private string mcsName;
        private int mcsId;
        private int mcsIdAsBit;
        private bool supportsSeparator;
        /// <summary>Determines if the padding byte (0x20) is supported.</summary>
        protected internal bool supportsPadding;
        private byte[] g0Escape;
        private byte[] g1Escape;
        private int g0Id;
        private int g1Id;
        private string definedTerm;
        private string definedTermWithCodeExtension;
        private bool loaded;
        private bool charSetLoaded;

        #endregion Member variables

        /// <summary>
        /// Checks if this <see cref="CharacterConverter"/> can encode the specified
        /// character and if yes where can we find it!
        /// </summary>
        /// <param name="c">
        /// Character to be checked.
        /// </param>
        /// <returns>
        /// <see cref="EncodingConstants"/>
        /// </returns>
        public abstract EncodingConstants CanEncode(char c);

        /// <summary>
        /// Encodes the character in <paramref name="inCharBuffer"/> into the buffer
        /// <paramref name="outByteBuffer"/> and escape sequences are inserted when switching
        /// from one character set to another. If multiple characters are encoded the encoding
        /// will be alternated through G0 and G1.
        /// </summary>
        /// <returns>
        /// Number of characters processed.
        /// </returns>
        /// <param name="inCharBuffer">
        /// <see cref="CharBuffer"/> with characters last in is the first read (LIFO).
        /// </param>
        /// <param name="outByteBuffer">
        /// <see cref="ByteBuffer"/>.
        /// </param>
        /// <param name="personName">
        /// Set to <see langword="true"/> if encoding a person name.
        /// </param>
        /// <remarks>
        /// If at any time not any character can be encoded all G0 switches back to the main
        /// character set (IRV), even if the last character read causes this state.
        /// </remarks>
        public abstract int Encode(CharBuffer inCharBuffer, ByteBuffer outByteBuffer, bool personName);

        /// <summary>
        /// Encodes the character in <paramref name="inCharBuffer"/> into the buffer
        /// <paramref name="outByteBuffer"/> from G0.
        /// </summary>
        /// <returns>
        /// Number of characters processed.
        /// </returns>
        /// <param name="inCharBuffer">
        /// <see cref="CharBuffer"/> with characters last in is the first read (LIFO).
        /// </param>
        /// <param name="outByteBuffer">
        /// <see cref="ByteBuffer"/>.
        /// </param>
        /// <param name="personName">
        /// Set to <see langword="true"/> if encoding a person name.
        /// </param>
        /// <remarks>
        /// If the character cannot be encoded with G0 of this <see cref="CharacterConverter"/>
        /// the encoding process stops, even if the last character read causes this state.
        /// </remarks>
        public abstract int EncodeG0(CharBuffer inCharBuffer, ByteBuffer outByteBuffer, bool personName);

        /// <summary>
        /// Encodes the character in <paramref name="inCharBuffer"/> into the buffer
        /// <paramref name="outByteBuffer"/> from G1.
        /// </summary>
        /// <returns>
        /// Number of characters processed.
        /// </returns>
        /// <param name="inCharBuffer">
        /// <see cref="CharBuffer"/> with characters last in is the first read (LIFO).
        /// </param>
        /// <param name="outByteBuffer">
        /// <see cref="ByteBuffer"/>.
        /// </param>
        /// <param name="personName">
        /// Set to <see langword="true"/> if encoding a person name.
        /// </param>
        /// <remarks>
        /// If the character cannot be encoded with G1 of this <see cref="CharacterConverter"/>
        /// the encoding process stops, even if the last character read causes this state.
        /// </remarks>
        public abstract int EncodeG1(CharBuffer inCharBuffer, ByteBuffer outByteBuffer, bool personName);

        /// <summary>
        /// Decodes the character in <paramref name="inByteBuffer"/> into the buffer
        /// <paramref name="outCharBuffer"/> and escape sequences are read when switching
        /// from one character set to another.
        /// </summary>
        /// <returns>
        /// Number of bytes processed.
        /// </returns>
        /// <param name="inByteBuffer">
        /// <see cref="ByteBuffer"/>.
        /// </param>
        /// <param name="outCharBuffer">
        /// <see cref="CharBuffer"/> with characters last in is the first read (LIFO).
        /// </param>
        /// <param name="separator">
        /// Set to <see langword="true"/> to support separator (0x5c <c>'\'</c> ) character.
        /// </param>
        /// <param name="personName">
        /// Set to <see langword="true"/> if encoding a person name.
        /// </param>
        /// <remarks>
        /// This method is for QR messages.
        /// </remarks>
        public abstract int Decode(ByteBuffer inByteBuffer, CharBuffer outCharBuffer, bool separator, bool personName);

        /// <summary>
        /// Decodes the character in <paramref name="inByteBuffer"/> into the buffer
        /// <paramref name="outCharBuffer"/> from G0.
        /// </summary>
        /// <returns>
        /// Number of bytes processed.
        /// </returns>
        /// <param name="inByteBuffer">
        /// <see cref="ByteBuffer"/>.
        /// </param>
        /// <param name="outCharBuffer">
        /// <see cref="CharBuffer"/> with characters last in is the first read (LIFO).
        /// </param>
        /// <param name="separator">
        /// Set to <see langword="true"/> to support separator (0x5c <c>'\'</c> ) character.
        /// </param>
        /// <param name="personName">
        /// Set to <see langword="true"/> if encoding a person name.
        /// </param>
        public abstract int DecodeG0(ByteBuffer inByteBuffer, CharBuffer outCharBuffer, bool separator, bool personName);

        /// <summary>
        /// Decodes the character in <paramref name="inByteBuffer"/> into the buffer
        /// <paramref name="outCharBuffer"/> from G1.
        /// </summary>
        /// <returns>
        /// Number of bytes processed.
        /// </returns>
        /// <param name="inByteBuffer">
        /// <see cref="ByteBuffer"/>.
        /// </param>
        /// <param name="outCharBuffer">
        /// <see cref="CharBuffer"/> with characters last in is the first read (LIFO).
        /// </param>
        /// <param name="separator">
        /// Set to <see langword="true"/> to support separator (0x5c <c>'\'</c> ) character.
        /// </param>
        /// <param name="personName">
        /// Set to <see langword="true"/> if encoding a person name.
        /// </param>
        public abstract int DecodeG1(ByteBuffer inByteBuffer, CharBuffer outCharBuffer, bool separator, bool personName);

        /// <summary>
        /// Creates new <see cref="CharacterConverter"/> with supplied parameters.
        /// </summary>
        /// <param name="theMcsId">
        /// id (number) of this character set to be wrapped by this <see cref="CharacterConverter"/>
        /// </param>
        /// <param name="theSupportsSeparator">
        /// Determines if the separator is supported.
        /// </param>
        /// <param name="theG0Escape">
        /// Unique escape sequence of G0 of this character set
        /// </param>
        /// <param name="theG1Escape">
        /// Unique escape sequence of G1 of this character set
        /// </param>
        /// <remarks>
        /// Should only be constructed by <see cref="CharacterSetInitializer"/>.
        /// </remarks>
        /// <param name="theG0Id">ID of G0.</param>
        /// <param name="theG1Id">ID of G1.</param>
        /// <param name="theDefinedTerm">Defined term without code extension.</param>
        /// <param name="theDefinedTermWithCodeExtension">Defined term with code extension.</param>
        protected internal CharacterConverter(int theMcsId, bool theSupportsSeparator,
           byte[] theG0Escape, byte[] theG1Escape, int theG0Id, int theG1Id, string theDefinedTerm,
           string theDefinedTermWithCodeExtension)
        {
            // Indexes the name table directly, so an id outside 0..mcsCharactersetNames.Length-1
            // throws IndexOutOfRangeException here before any field is set.
            mcsName = CharacterConverterBasics.mcsCharactersetNames[theMcsId];
            mcsId = theMcsId;
            supportsSeparator = theSupportsSeparator;
            g0Escape = theG0Escape;
            g1Escape = theG1Escape;
            g0Id = theG0Id;
            g1Id = theG1Id;
            definedTerm = theDefinedTerm;
            definedTermWithCodeExtension = theDefinedTermWithCodeExtension;
            // One bit per converter id, so collections are int bit masks; ids must stay below 31
            // for the bit to fit a positive int, e.g. id 5 gives 0x20.
            mcsIdAsBit = 1 << theMcsId;
        }

        /// <summary>
        /// Checks if this character converter is the large famous ISO_IR Code Extension 6 (a.k.a. IRV)
        /// </summary>
        public virtual bool IsDefault
        {
            get
            {
              // The default set is the one with G0 id 6 and no G1 set (G1 id 0).
              return g1Id == 0 && g0Id == 6;
            }
        }

        /// <summary>
        /// Loads definition of the character converter in memory.
        /// </summary>
        public virtual void Load()
        {
            string loaderName;
            Type charSetLoaderType;
            CharacterSetLoader charSetLoader;
            CharBuffer chars;
            ByteBuffer bytes;

            // Unlocked fast path; after a successful load the lock is never taken again.
            if (loaded)
            {
                return;
            }
            // Second check inside the lock so concurrent callers load the definition only once.
            // The lock is shared by all converters, so loads of different sets also run one at a
            // time.
            lock (typeof(CharacterConverter))
            {
                if (loaded)
                {
                    return;
                }
                try
                {
                    loaderName = CharacterConverterBasics.GetLoaderName(mcsId);
                    charSetLoaderType = AssemblyUtil.GetType(loaderName);
                    charSetLoader = (CharacterSetLoader)Activator.CreateInstance(charSetLoaderType);
                    charSetLoader.Load(this);
                    // Set before the trial Encode below, because that Encode already needs the
                    // loaded tables; if it throws, charSetLoaded stays true while loaded stays
                    // false, so the next Load runs the loader again.
                    charSetLoaded = true;
                    chars = CharBuffer.Alloc(1);
                    chars.Append(' ');
                    bytes = ByteBuffer.Alloc(2);
                    Encode(chars, bytes, false);
                    // Padding counts as supported only when a single space encodes to exactly one
                    // byte 0x20; a set that emits an escape sequence or a multi-byte form for the
                    // space fails this test.
                    supportsPadding = ((bytes.Size() == 1) && (bytes.Current() == 0x20));
                    chars.Free();
                    bytes.Free();
                    // Set last, so a failure in any earlier step leaves the converter unloaded and
                    // lets a later call retry.
                    loaded = true;
                }
                catch (Exception e)
                {
                    StringBuilder messageBuf = new StringBuilder(256);
                    messageBuf.Append("Failed in loading characters for ");
                    messageBuf.Append(CharacterConverterBasics.mcsCharactersetNames[mcsId]);

                    // The log text leaves out the exception message; only the thrown FailException
                    // has it appended.
                    Log.LogNonRecoverableError(LogEvent.charsetDetails, messageBuf.ToString(), e);
                    messageBuf.Append(' ');
                    messageBuf.Append(e.Message);
                    throw new FailException(messageBuf.ToString(), e);
                }
            }
        }
    }
}

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Text;
    using Zentevik.EvvaVex.Private.Base.Utilities.Caching;
    using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom;
    using Zentevik.EvvaVex.Public.Exceptions;

    #region DICOM Unicode Utilities
    #region class DICOMUnicodeCodec

    /// <summary>
    /// Class for DICOMUnicodeCodec which contains Character sets
    /// Details with full documentation is available in 
    /// Document Number: 801006241630 
    /// Title: "INT System Engineering - Character Set Library"
    /// </summary>
    public class DICOMUnicodeCodec : IDICOMUnicodeCodec
    {
        /// <summary>
        /// Separator between single value of a multi value attribute (backslash character "\")
        /// </summary>
        private const bool separator = true;

        #region Constants

        /// <summary>
        /// ISO_IR 100
        /// </summary>
        private const string isoIr100 = "ISO_IR 100";

        /// <summary>
        /// ISO_IR 6
        /// </summary>
        private const string isoIr6 = "ISO_IR 6";

        /// <summary>
        /// If true at the end of the conversion, the character converter will revert to its initial state.
        /// </summary>
        private const bool revertToInitial = true;

        #endregion

        #region Private and Protected Members
       
       /// <summary>
       /// no character sets
       /// </summary>
        private static readonly string[] noCharacterSets =
                    new string[] { isoIr6 };
       
       /// <summary>
       /// Setting a Wall for Character Sets
       /// </summary>
        private static Base.Utilities.BootStrapping.Wall characterSetWall =
                    Base.Utilities.BootStrapping.Wall.RootGetWall("CharacterSets");

       /// <summary>
       /// This if true, any Illegal Character setting to the default is ignored
       /// </summary>
        private static bool strictIllegalStateDecode =
                    Base.Utilities.BootStrapping.Wall.GetBoolean(characterSetWall, "strictIllegalStateDecode", false);
       
        /// <summary>
        /// This Flag decides, incase of any Illegal Characters the encoded sequence is decoded or not.
        /// </summary>
        private static bool strictIllegalCharactersDecode =
                    Base.Utilities.BootStrapping.Wall.GetBoolean(characterSetWall, "strictIllegalCharactersDecode", true);
       
        /// <summary>
        /// This Flag decides where, in case of illegal control encoding also decodes the character
        /// </summary>
        private static bool strictIllegalControlDecode =
                    Base.Utilities.BootStrapping.Wall.GetBoolean(characterSetWall, "strictIllegalControlDecode", false);
       
      /// <summary>
      /// This Flag determines a flag, where invalid character values are passed.
      /// </summary>
        private static bool strictIllegalStateEncode =
                    Base.Utilities.BootStrapping.Wall.GetBoolean(characterSetWall, "strictIllegalStateEncode", false);

        /// <summary>
        /// This Flag determines if the Character is to be encoded
        /// </summary>
        private static bool strictIllegalCharactersEncode =
                    Base.Utilities.BootStrapping.Wall.GetBoolean(characterSetWall, "strictIllegalCharactersEncode", true);
       
        /// <summary>
        /// This Flag determines if the Control Character is to be encoded
        /// </summary>
        private static bool strictIllegalControlEncode =
                    Base.Utilities.BootStrapping.Wall.GetBoolean(characterSetWall, "strictIllegalControlEncode", false);
       
      /// <summary>
      /// This Flag determines if the Character is to be skipped
      /// </summary>
        private static bool skipIllegalCharacters =
                    Base.Utilities.BootStrapping.Wall.GetBoolean(characterSetWall, "skipIllegalCharacters", false);

       /// <summary>
       /// Creates no bytes
       /// </summary>
        private static readonly byte[] noBytes = new byte[0];

       /// <summary>
       /// This hash table caches the codec
       /// </summary>
        private static System.Collections.Hashtable cachedCodecs = new System.Collections.Hashtable(127);

       /// <summary>
       /// Indicates the Name of the Codec
       /// </summary>
        private string name;

       /// <summary>
       /// List of Character sets to be encoded/decoded
       /// </summary>
        private Utilities.CharacterConverter.CharacterConverter[] converters;

       /// <summary>
       /// This sets the CharacterConverter
       /// </summary>
        private Utilities.CharacterConverter.CharacterConverter fallbackForG1Only;

       /// <summary>
       /// The set of character converters used for encoding and decoding.
       /// </summary>
        private Utilities.CharacterConverter.CharacterConverterCollection allowedConverters;

       /// <summary>
       /// if the bool is true, will return illegal character
       /// </summary>
        private bool illegalCharsAsQMark;

       /// <summary>
       /// Reusable buffer wrapping the string that is being encoded.
       /// </summary>
        private CharBuffer stringWrapper = CharBuffer.Alloc(1024);

       /// <summary>
       /// Reusable buffer wrapping the bytes that are being decoded.
       /// </summary>
        private ByteBuffer byteWrapper = ByteBuffer.Alloc(noBytes);

       /// <summary>
       /// Indicates whether illegal DICOM is logged.
       /// </summary>
        private bool logIllegalDicom = true;
        #endregion

        #region Constructors

        #region DICOMUnicodeCodec

       /// <summary>
       /// Creates a new DICOMUnicodeCodec of the given type. 
       /// </summary>
        public DICOMUnicodeCodec() :
                this(noCharacterSets, isoIr100, CreateName(noCharacterSets, isoIr100)) { }
        #endregion

        #region DICOMUnicodeCodec(string[] characterSet, string fallbackName, string aName)

        /// <summary>
        /// Creates a new DICOMUnicodeCodec of the given type. 
        /// Use <see cref="CreateStatic(string[], string)">CreateStatic</see>
        /// to get a cached instance.
        /// </summary>
        /// <param name="characterSet">the character sets to start with, see DICOM 3.0 part 3, table C.12-1</param>
        /// <param name="fallbackName">Check out <see cref="InitializeCharacterSets(string[], string)"/></param>
        /// <param name="aName">the character sets to start with, see DICOM 3.0 part 3, table C.12-1</param>
        private DICOMUnicodeCodec(string[] characterSet, string fallbackName, string aName)
        {
            // The name is set first, since warnings during initialization include it.
            name = aName;
            InitializeCharacterSets(characterSet, fallbackName);

            // The constructor adds itself to the shared cache under its name. The lock on the type
            // is the same one CreateStatic holds, so the two cannot race.
            lock (typeof(DICOMUnicodeCodec))
            {
                cachedCodecs[name] = this;
            }
        }
        #endregion

        #region Create(string[] characterSet, string fallbackName)
        /// <summary>
        /// Creates a new cached instance based on the given characterSets. This
        /// new DICOMUnicodeCodec has reverted to its initial state.
        /// </summary>
        /// <param name="characterSet">the character sets to start with, see DICOM 3.0 part 3, table C.12-1</param>
        /// <param name="fallbackName">Check out <see cref="InitializeCharacterSets(string[], string)"/></param>
        public virtual IDICOMUnicodeCodec Create(string[] characterSet, string fallbackName)
        {
            return CreateStatic(characterSet, fallbackName);
        }

        #endregion

        #region CreateName(string[] characterSet, string fallbackName)
        /// <summary>
        /// Creates the cache key from the character sets and the fallback name.
        /// </summary>
        /// <param name="characterSet">the character sets to start with, see DICOM 3.0 part 3, table C.12-1</param>
        /// <param name="fallbackName">Check out <see cref="InitializeCharacterSets(string[], string)"/></param>
        /// <returns>a String encoding of the character sets and the fall back name.for</returns>
        private static string CreateName(string[] characterSet, string fallbackName)
        {
            StringBuilder name = new StringBuilder(128);

            // The sets are joined in order, so the same sets in a different order give a different
            // key and a separate codec.
            for (int i = 0; i < characterSet.Length; i++)
            {
                if (i > 0)
                {
                    name.Append(',');
                }

                name.Append(characterSet[i]);
            }

            if (fallbackName != null)
            {
                name.Append("->");
                name.Append(fallbackName);
            }

            return name.ToString();
        }

        #endregion

        #region CreateStatic(string[] characterSet, string fallbackName)

        /// <summary>
        /// Creates a new cached instance based on the given characterSets. This
        /// new DICOMUnicodeCodec has reverted to its initial state.
        /// <para><br><b>JaCa-SCR BE-LO_0003a</b>
        /// <br>The value of the cache entry with the given characterSets will be overwritten.</br></para>
        /// </summary>
        /// <param name="characterSet">the character sets to start with, see DICOM 3.0 part 3, table C.12-1</param>
        /// <param name="fallbackName">Check out <see cref="InitializeCharacterSets(string[], string)"/></param>
        public static IDICOMUnicodeCodec CreateStatic(string[] characterSet, string fallbackName)
        {
            // With no character sets given, the default ISO_IR 6 set is used, and the fallback
            // defaults to ISO_IR 100. With explicit sets the fallback is always dropped, so it
            // plays no part in the cache key.
            if (characterSet == null)
            {
                characterSet = noCharacterSets;

                if (fallbackName == null)
                {
                    fallbackName = isoIr100;
                }
            }
            else
            {
                fallbackName = null;

                // An empty first entry means the default repertoire, so it is stored as ISO_IR 6
                // before the cache key is built.
                if (characterSet[0] == null || characterSet[0].Length == 0)
                {
                    characterSet[0] = isoIr6;
                }
            }

            // The cache key joins the sets with commas and appends "->fallback" when there is a
            // fallback. For example, {"ISO_IR 6"} with ISO_IR 100 gives "ISO_IR 6->ISO_IR 100".
            string aName = CreateName(characterSet, fallbackName);

            lock (typeof(DICOMUnicodeCodec))
            {
                // The lookup and the construction happen under one lock, so concurrent callers
                // asking for the same key get one shared instance.
                IDICOMUnicodeCodec codec = (IDICOMUnicodeCodec)cachedCodecs[aName];

                if (codec == null)
                {
                    codec = new DICOMUnicodeCodec(characterSet, fallbackName, aName);
                }

                return codec;
            }
        }

        #endregion

        #region SameCharacterSets(string[] characterSets, string fallbackName)

        /// <summary>
        /// Verifies if this codec has been configured using the same character sets as those passed as argument.
        /// <para><br><b>JaCa-SCR BE-LO_0003a</b>
        /// <br>This method returns the ... was used to configure the codec.</br></para>
        /// </summary>
        /// <param name="characterSets">the character sets to start with, see DICOM 3.0 part 3, table C.12-1</param>
        /// <param name="fallbackName">Check out <see cref="InitializeCharacterSets(string[], string)"/></param>
        /// <returns><see langword="true"/> if the character sets given as argument are recognized by this codec;
        /// <see langword="false"/> otherwise.</returns>
        public virtual bool SameCharacterSets(string[] characterSets, string fallbackName)
        {
            #region Same Fallback

            // The fallback is compared by reference, after the same normalisation CreateStatic
            // applies. Explicit sets always imply no fallback.
            Utilities.CharacterConverter.CharacterConverter aFallbackForG1Only = null;

            if (characterSets == null)
            {
                if (fallbackName == null)
                {
                    fallbackName = isoIr100;
                }

                aFallbackForG1Only
                        = Utilities.CharacterConverter.CharacterConverterBasics.GetByDefinedTerm(fallbackName, true);
            }
            else
            {
                fallbackName = null;
            }

            if (fallbackForG1Only != aFallbackForG1Only)
            {
                return false;
            }

            #endregion

            #region Set Allowed, Converters, Find Converters for same

            ArrayList newConverters;
            Utilities.CharacterConverter.CharacterConverterCollection newAllowedConverters
                    = new Utilities.CharacterConverter.CharacterConverterCollection();

            // The converters are rebuilt exactly as InitializeCharacterSets builds them, so the
            // results can be compared like for like.
            if (characterSets == null || characterSets.Length == 0)
            {
                newConverters = new ArrayList(1);

                Utilities.CharacterConverter.CharacterConverter charConverter
                        = Utilities.CharacterConverter.CharacterConverterBasics.DefaultConverter;

                newConverters.Add(charConverter);
                newAllowedConverters.Add(charConverter);
            }
            else
            {
                int count = characterSets.Length;

                newConverters = new ArrayList(count);

                for (int i = 0; i < count; i++)
                {
                    string characterSet = characterSets[i];
                    Utilities.CharacterConverter.CharacterConverter charConverter = null;

                    if (characterSet == null || characterSet.Length == 0)
                    {
                        if (i == 0)
                        {
                            charConverter = Utilities.CharacterConverter.CharacterConverterBasics.DefaultConverter;
                        }
                        else if (logIllegalDicom)
                        {
                            string msg = "CharacterSetArray entry is empty on position" + i;
                            LogWarning(msg);
                        }
                    }
                    else
                    {
                        charConverter = Utilities.CharacterConverter.CharacterConverterBasics.GetByDefinedTerm(characterSet, i == 0);
                    }

                    if (charConverter != null)
                    {
                        // Any converter this codec was not configured with rules out a match at
                        // once.
                        if (!allowedConverters.Contains(charConverter))
                        {
                            return false;
                        }

                        // Duplicates are dropped here, as they are during initialization, so the
                        // order lists stay comparable.
                        if (!newAllowedConverters.Contains(charConverter))
                        {
                            newAllowedConverters.Add(charConverter);
                            newConverters.Add(charConverter);
                        }
                    }
                }
            }

            if (!newAllowedConverters.Equals(allowedConverters))
            {
                return false;
            }

            int nrOfConverters = newConverters.Count;

            // The converter order must also match, because index 0 defines the initial state and
            // the search order.
            for (int i = 0; i < nrOfConverters; i++)
            {
                if ((object)converters[i] != newConverters[i])
                {
                    return false;
                }
            }

            #endregion

            return true;
        }

        #endregion

        #endregion

        #region Methods

        #region StringToDicomBytes(string stringValue, byte padByte)
        
        /// <summary>
        /// <para><br><b>JaCa-UR BE-LO-0003c</b>
        /// <br>This method encodes a string into a Dicom attribute value 
        /// given the DICOM Specific Character Set as encoding keys.</br></para>
        /// </summary>
        /// <param name="stringValue">the string to be encoded.</param>
        /// <param name="padByte">byte used for padding</param>
        /// <param name="personName">flag the indicates if the content is a PersonName or not</param>
        /// <param name="useSpecificCharacterSets">Flag which indicates if specific character sets should be used</param>
        /// <returns>A byte array representing the input string.</returns>
        public virtual byte[] StringToDicomBytes(string stringValue, byte padByte, bool personName, bool useSpecificCharacterSets)
        {
            // The codec reuses its stringWrapper and byteWrapper fields, and cached instances are
            // shared between callers. Every public conversion therefore locks the instance.
            lock (this)
            {
                ByteBuffer byteWrapper = null;
                byte[] b = null;

                if (useSpecificCharacterSets)
                {
                    byteWrapper = StringToDicomBytesComplex(stringValue, personName);
                }
                else
                {
                    byteWrapper = StringToDicomBytesSimple(stringValue);
                }

                // DICOM values must have even length, so one pad byte is added when the encoded
                // size is odd. For example, 5 bytes become 6.
                if ((byteWrapper.Size() & 1) != 0)
                {
                    byteWrapper.Append(padByte);
                }

                b = byteWrapper.GetBytes();
                // The buffer is freed only after GetBytes has copied its contents out.
                byteWrapper.Free();
                return b;
            }
        }
        #endregion

        #region StringToDicomBytesComplex(string stringValue, bool personName)

        /// <summary>
        /// This method encodes a string into a Dicom attribute value 
        /// given the DICOM Specific Character Set as encoding keys.
        /// </summary>
        /// <param name="stringValue">the string to be encoded.</param>
        /// <param name="personName">A Flag which indicates if the name is of a Person or not</param>       
        /// <returns><see cref="ByteBuffer"/> holding the encoded string.</returns>
        private ByteBuffer StringToDicomBytesComplex(string stringValue, bool personName)
        {
            // Sizing is 4 bytes per character plus 12, to leave room for multi-byte encodings and
            // escape sequences. For example, 10 characters reserve 52 bytes.
            ByteBuffer byteWrapper = ByteBuffer.Alloc(stringValue.Length * 4 + 12);

            stringWrapper.Wrap(stringValue);
            stringWrapper.First();

            try
            {
                // personName is passed as revertAtEnd too. A person name always ends in the
                // initial set, while other values revert only when odd-length padding requires it.
                UnicodeToDicomComplex(stringWrapper, byteWrapper, personName, personName);
            }
            catch (Exception)
            {
                byteWrapper.Free();
                throw;
            }

            return byteWrapper;
        }
        #endregion

        #region StringToDicomBytesSimple(string stringValue)

        /// <summary>
        /// This method encodes a string into a Dicom attribute value 
        /// given the DICOM Specific Character Set as encoding keys.
        /// </summary>
        /// <param name="stringValue">the string to be encoded.</param>
        /// <returns>A <see cref="ByteBuffer"/> holding the encoded string.</returns>
        private ByteBuffer StringToDicomBytesSimple(string stringValue)
        {
            ByteBuffer byteWrapper = ByteBuffer.Alloc(stringValue.Length);

            stringWrapper.Wrap(stringValue);
            stringWrapper.First();

            try
            {
                UnicodeToDicomSimple(stringWrapper, byteWrapper);
            }
            catch (Exception)
            {
                byteWrapper.Free();
                throw;
            }

            return byteWrapper;
        }
        #endregion

        #region StringArrayToDicomEncoding(String[] strings, int nrOfElements, byte padByte)
        
        /// <summary>
        /// <para><br><b>JaCa-UR BE-LO-0003c</b>
        /// <br>This method encodes a string into a Dicom attribute value 
        /// given the DICOM Specific Character Set as encoding keys.</br></para>
        /// </summary>
        /// <param name="strings">An array of the time to encode.</param>
        /// <param name="nrOfElements">The number of array elements to process.</param>
        /// <param name="padByte">byte used for padding</param>
        /// <param name="personName">flag the indicates if the content is a PersonName or not</param>
        /// <param name="useSpecificCharacterSets">Flag which indicates if Specific Character sets should be used</param>
        /// <returns>A byte array representing the input string.</returns>       
        public virtual byte[] StringArrayToDicomBytes(string[] strings, int nrOfElements, byte padByte, bool personName, bool useSpecificCharacterSets)
        {
            lock (this)
            {
                ByteBuffer byteWrapper = null;
                byte[] byteArray = null;

                if (useSpecificCharacterSets)
                {
                    byteWrapper = StringArrayToDicomBytesComplex(strings, nrOfElements, personName);
                }
                else
                {
                    byteWrapper = StringArrayToDicomBytesSimple(strings, nrOfElements);
                }

                if ((byteWrapper.Size() & 1) != 0)
                {
                    byteWrapper.Append(padByte);
                }

                byteArray = byteWrapper.GetBytes();
                byteWrapper.Free();
                return byteArray;
            }
        }
        #endregion

        #region LogIllegalDICOM

        /// <summary>
        /// Sets a value indicating whether illegal DICOM should be logged.
        /// </summary>
        public bool LogIllegalDICOM
        {
            set { logIllegalDicom = value; }
        }

        #endregion

        #region IllegalCharsAsQuesMark

        /// <summary>
        /// Sets whether illegal characters are returned as a question mark.
        /// </summary>
        public bool IllegalCharsAsQuesMark
        {
            set { illegalCharsAsQMark = value;}
        }
        #endregion

        #region StringArrayToDicomBytesComplex(String[] stringValue, int nrOfElements, bool personName)

        /// <summary>
        /// This method encodes a string into a Dicom attribute value 
        /// given the DICOM Specific Character Set as encoding keys.
        /// </summary>
        /// <param name="stringValue">An array of the time to encode.</param>
        /// <param name="nrOfElements">The number of array elements to process.</param>
        /// <param name="personName">A Flag which indicates if the name is of a Person or not</param>       
        /// <returns><see cref="ByteBuffer"/> holding the encoded string.</returns>
        private ByteBuffer StringArrayToDicomBytesComplex(string[] stringValue, int nrOfElements, bool personName)
        {
            // The same sizing rule applies to each element: 4 bytes per character plus 12. For 3
            // elements of 2 characters this gives 3 * (8 + 12) = 60 bytes.
            int extra = 0;

            for (int i = 0; i < nrOfElements; i++)
            {
                extra += stringValue[i].Length * 4;
                extra += 12;
            }

            ByteBuffer byteWrapper = ByteBuffer.Alloc(extra);

            try
            {
                // All elements except the last revert at their end, because revertAtEnd is true.
                // The backslash separator that follows is therefore written in the initial set.
                // The last element reverts only for person names.
                int max = nrOfElements - 1;
                for (int i = 0; i < max; i++)
                {
                    stringWrapper.Wrap(stringValue[i]);
                    stringWrapper.First();
                    UnicodeToDicomComplex(stringWrapper, byteWrapper, personName, true);
                    // A backslash separates values in a multi-value attribute.
                    byteWrapper.Append((byte)'\\');
                }

                stringWrapper.Wrap(stringValue[max]);
                stringWrapper.First();
                UnicodeToDicomComplex(stringWrapper, byteWrapper, personName, personName);
            }
            catch (Exception)
            {
                byteWrapper.Free();
                throw;
            }

            return byteWrapper;
        }
        #endregion

        #region StringArrayToDicomBytesSimple(string[] stringValue, int nrOfElements)

        /// <summary>
        /// This method encodes a string into a Dicom attribute value 
        /// given the DICOM Specific Character Set as encoding keys.
        /// </summary>
        /// <param name="stringValue">An array of the time to encode.</param>
        /// <param name="nrOfElements">The number of array elements to process.</param>
        /// <returns>A <see cref="ByteBuffer">ByteBuffer</see> holding the encoded string.</returns>
        private ByteBuffer StringArrayToDicomBytesSimple(string[] stringValue, int nrOfElements)
        {
            // The capacity starts from the array length to hold one backslash separator per
            // element. The separator count is nrOfElements - 1, which is below this figure.
            int extra = stringValue.Length;

            for (int i = 0; i < nrOfElements; i++)
            {
                if (stringValue[i] != null)
                {
                    extra += stringValue[i].Length;
                }
            }

            ByteBuffer byteWrapper = ByteBuffer.Alloc(extra);

            try
            {
                for (int i = 0; i < nrOfElements; i++)
                {
                    stringWrapper.Wrap(stringValue[i]);
                    UnicodeToDicomSimple(stringWrapper, byteWrapper);

                    // No separator is written after the last element.
                    if (i < (nrOfElements - 1))
                    {
                        byteWrapper.Append((byte)'\\');
                    }
                }
            }
            catch (Exception)
            {
                byteWrapper.Free();
                throw;
            }

            return byteWrapper;
        }
        #endregion

        #region DicomBytesToCharBuffer(bool separator, bool personName)

        /// <summary>
        /// Converts a buffered Dicom byte sequence into a <see cref="CharBuffer"/>.
        /// </summary>
        /// <param name="separator">Indicates if this is a multi-valued string.</param>
        /// <param name="personName">Indicates if this is a PersonName.</param>
        /// <param name="useSpecificCharacterSets"><see langword="true"/> to use specific character sets in decoding;
        /// otherwise <see langword="false"/>.</param>
        /// <returns>a character buffer holding all values.</returns>
        private CharBuffer DicomBytesToCharBuffer(bool separator, bool personName, bool useSpecificCharacterSets)
        {
            // Decoding never produces more characters than there are input bytes, so the input
            // size is enough capacity.
            CharBuffer stringValue = CharBuffer.Alloc(byteWrapper.Size());
            byteWrapper.First();

            if (useSpecificCharacterSets)
            {
                DicomToUnicodeComplex(byteWrapper, stringValue, separator, personName);
            }
            else
            {
                // The simple decoder would lose the '^' and '=' component handling of person
                // names, so this combination raises a failure.
                if (personName)
                {
                    // We need the complex decode for a person name
                    // because we otherwise loose the '=' and '^' characters.
                    Failure("Programming Error:PatientName always needs complex encoding");
                }

                DicomToUnicodeSimple(byteWrapper, stringValue, separator);
            }

            return stringValue;
        }
        #endregion

        #region Trim(int mode,bool leading, byte padByte)

        /// <summary>
        /// Trims the data in the byte wrapper.
        /// </summary>
        /// <param name="mode">0=trim all space; 1=trim up to one space, 2=trim up till one space only if there are no non-space characters after a space between space</param> 
        /// <param name="leading">indicates if we only trim trailing</param>
        /// <param name="padByte">the byte used for padding.</param>
        private void Trim(int mode, bool leading, byte padByte)
        {
            // Remove trailing null bytes
            byteWrapper.TrimTrailing((byte)0);

            if (padByte == (byte)' ')
            {
                if (mode == 0)
                {
                    TrimAllSpace(leading);
                }
                else if (mode == 1)
                {
                    TrimUptoOneSpace(leading);
                }
                else
                {
                    byteWrapper.First();
                    bool onlySpaces = true;

                    // The scan stops at the first byte that is not a space.
                    while (byteWrapper.NotAtEnd() && onlySpaces != false)
                    {
                        onlySpaces = (byteWrapper.Next() == (byte)' ');
                    }
                    
                    if (onlySpaces)
                    {
                        TrimUptoOneSpace(leading);
                    }
                    else
                    {
                        TrimAllSpace(leading);
                    }
                }
            }
        }
        #endregion

        #region TrimUptoOneSpace(bool leading)

        /// <summary>
        /// Removes leading and trailing spaces that have length more than one.
        /// </summary>
        /// <param name="leading">indicates if we only trim trailing</param>
        private void TrimUptoOneSpace(bool leading)
        {
            // A single byte is left as it is, so a value that is one space survives.
            if (byteWrapper.Size() > 1)
            {
                // Remove one trailing spaces
                byte last = byteWrapper.Last();
                byte beforeLast = byteWrapper.Previous();

                // Only a lone trailing space is removed, the usual pad byte. For example, "AB "
                // becomes "AB", while "AB  " is kept as it is.
                if (last == (byte)' ' && beforeLast != (byte)' ')
                {
                    byteWrapper.RemoveLast();
                }
                else
                {
                    byteWrapper.First();
                    byte first = byteWrapper.Next();
                    byte second = byteWrapper.Next();
                    
                    // When no trailing pad was removed, a single leading space is removed, but
                    // only if leading trimming was requested.
                    if (leading && first == (byte)' ' && second != (byte)' ')
                    {
                        byteWrapper.RemoveFirst();
                    }
                }
            }
        }
        #endregion

        #region TrimAllSpace(bool leading) 

        /// <summary>
        /// Removes all leading and trailing spaces if any space exist.
        /// </summary>
        /// <param name="leading">indicates if we only trim trailing</param>
        private void TrimAllSpace(bool leading)
        {
            if (leading)
            {
                byteWrapper.TrimLeading((byte)' ');
            }

            byteWrapper.TrimTrailing((byte)' ');
        }
        #endregion

        #region DicomBytesToString(byte[] bytes, int mode, bool leading, byte padByte, bool personName, bool useSpecificCharacterSets)

        /// <summary>
        /// Decodes the input byte array according to the given parameters 
        /// and returns the resulting string. Note that any padding will be removed.
        /// </summary>
        /// <param name="bytes">the value that will be decoded. If this equals <see langword="null"/> 
        /// then a array of length 0 will be returned.</param>
        /// <param name="mode">0 = trim all; 1=trim one only; 2=trim only if there are no spaces between 
        /// the two spaces or no space at all.</param>
        /// <param name="leading">Flags specifying if whitespace should be trimmed from the beginning of the value.</param>
        /// <param name="padByte">The padding character to use with odd lengths (typically space or null).</param>
        /// <param name="personName">Flags whether this value is a patient name.</param>
        /// <param name="useSpecificCharacterSets">Flag which indicates if specific character set should be used</param>
        /// <returns>the string holding all values without leading and trailing whitespace.</returns>
        public virtual string DicomBytesToString(byte[] bytes, int mode, bool leading, byte padByte, bool personName, bool useSpecificCharacterSets)
        {
            lock (this)
            {
                CharBuffer stringValue = null;

                try
                {
                    // byteWrapper is an instance field that Trim and the decoders work on, so it
                    // must be wrapped before they run.
                    byteWrapper.Wrap(bytes);
                    Trim(mode, leading, padByte);
                    stringValue = DicomBytesToCharBuffer(false, personName, useSpecificCharacterSets);
                    // Decoded strings are passed through StringCache before they are returned.
                    return StringCache.Cache(stringValue.String);
                }
                finally
                {
                    if (stringValue != null)
                    {
                        stringValue.Free();
                    }

                    // The input array is detached again so the shared wrapper holds no reference
                    // to the caller's bytes.
                    byteWrapper.Wrap(noBytes); // release bytes as a service
                }
            }
        }
        #endregion

        #region DicomBytesToStringArray(byte[] bytes, int mode, bool leading, byte padByte, bool personName, bool useSpecificCharacterSets)
 
        /// <summary>
        /// Decodes the input byte array according to the given parameters 
        /// and returns the resulting string vector. Note that any padding will be removed.
        /// </summary>
        /// <param name="bytes">the value that will be decoded. If this equals <see langword="null"/> 
        /// then a array of length 0 will be returned.</param>
        /// <param name="mode">0 = trim all; 1=trim one only; 2=trim only if there are no spaces between 
        /// the two spaces or no space at all.</param>
        /// <param name="leading">
        /// Flags specifying if whitespace should be trimmed from the beginning of the value. </param>
        /// <param name="padByte">The padding character to use with odd lengths (typically space or null).</param>
        /// <param name="personName">Flags whether this value is a patient name.</param>
        /// <param name="useSpecificCharacterSets">Flag to indicate whether to use Specific character sets.</param>
        /// <returns>the string holding all values without leading and trailing whitespace.</returns>
        public virtual string[] DicomBytesToStringArray(byte[] bytes, int mode, bool leading, byte padByte, bool personName, bool useSpecificCharacterSets)
        {
            lock (this)
            {
                CharBuffer stringValue = null;

                try
                {
                    byteWrapper.Wrap(bytes);
                    Trim(mode, leading, padByte);
                    stringValue = DicomBytesToCharBuffer(true, personName, useSpecificCharacterSets);
                    string[] vector = null;

                    // Mode 1 only splits the value. With a space pad, modes 0 and 2 also trim
                    // spaces around each value. Any other pad byte gives a plain split.
                    if (mode == 1)
                    {
                        //do not trim anything except control characters
                        vector = stringValue.Split('\\');
                    }
                    else if (padByte == (byte)' ') //mode 0,2 always remove spaces
                    {
                        vector = stringValue.SplitAndTrim('\\', ' ', leading, true);
                    }
                    else
                    {
                        vector = stringValue.Split('\\');
                    }

                    for (int i = 0; i < vector.Length; i++)
                    {
                        vector[i] = StringCache.Cache(vector[i]);
                    }

                    return vector;
                }
                finally
                {
                    if (stringValue != null)
                    {
                        stringValue.Free();
                    }

                    byteWrapper.Wrap(noBytes); // release bytes as a service
                }
            }
        }
        #endregion

        #region UnicodeToDicomComplex(CharBuffer inCharBuffer, ByteBuffer outByteBuffer, bool personName, bool revertAtEnd)

        /// <summary>
        /// Converts a Unicode string to a space-padded Dicom string.
        /// <para><br><b>SW-UR BE-LO-0003c</b>
        /// <br>The method shall encode a string into a Dicom attribute value
        /// given the DICOM Specific Character Set as encoding keys.
        /// Information contained in SpecificCharacterSet (0008,0005) shall be used as encoding keys.</br>
        ///
        /// <br><b>JaCa-UR BI-PSNORM-1</b>
        /// <br>The method CharacterSets::Encode shall encode an attribute value with the value representation PN as follows:
        /// Each component group of the attribute value shall be encoded separately.</br>
        /// 
        /// <br><b>JaCa-UR BE-LO-0003e</b>
        /// <br>The method CharacterSets::Encode shall reset the state of defined string (i.e. revert to the initial state) when it encounters a delimiter (the Backslash character 5CH, Form Feed character 0CH and Line Feed character 0AH, Carriage Return Character 0DH).</br></para>
        /// </summary>
        /// <param name="inCharBuffer">the string to be encoded.</param>
        /// <param name="outByteBuffer">the output byte buffer, the size must exceed the size of the string by at least 4.</param>
        /// <param name="personName">set to <see langword="true"/> if the value represents a person name, this will break interpreting '=' and '^'</param>
        /// <param name="revertAtEnd">set to <see langword="true"/> if the encoding has to revert to the initial character set when reaching the end of the string.</param>
        /// <returns>the value of the out parameter</returns>
        private ByteBuffer UnicodeToDicomComplex(CharBuffer inCharBuffer, ByteBuffer outByteBuffer, bool personName, bool revertAtEnd)
        {
            CharacterConverter.CharacterConverter.Set g = new Utilities.CharacterConverter.CharacterConverter.Set();
            GetInitialSet(g);
            bool sawSticky = false;

            // a multi-byte converter selected into both G0 and G1 encodes the whole value in one pass
            if (g.g0 == g.g1 && g.g1 is Utilities.CharacterConverter.CharacterConverterMultiByte)
            {
                g.g1.Encode(inCharBuffer, outByteBuffer, personName);
            }
            else
            {
                while (inCharBuffer.NotAtEnd())
                {
                    int nrEncoded = 0;

                    // When one converter occupies both G0 and G1, it encodes in one call.
                    // Otherwise G0 runs first and then G1, and nrEncoded adds up both, so a run
                    // that mixes the two halves still counts as progress.
                    if (g.g0 == g.g1)
                    {
                        nrEncoded = g.g0.Encode(inCharBuffer, outByteBuffer, personName);
                    }
                    else
                    {
                        if (g.g0 != null)
                        {
                            nrEncoded = g.g0.EncodeG0(inCharBuffer, outByteBuffer, personName);
                        }

                        if (inCharBuffer.NotAtEnd() && g.g1 != null)
                        {
                            nrEncoded += g.g1.EncodeG1(inCharBuffer, outByteBuffer, personName);
                        }
                    }

                    // The converters stop at the first character they cannot take. That character
                    // is handled below: as a delimiter, as a control character, or through a
                    // code-extension switch. Every branch that handles it either advances
                    // inCharBuffer or selects a new converter. If neither happened, the loop would
                    // spin on the same character.
                    if (inCharBuffer.NotAtEnd())
                    {
                        char current = inCharBuffer.Current();

                        // Line feed (10), form feed (12) and carriage return (13) reset the state
                        // to the initial character set before the byte is written. A reader that
                        // resets at these delimiters then decodes the next text with the same
                        // sets.
                        if (current == '\n'
                                || current == 12
                                || current == 13)
                        {
                            RevertToInitial(g, outByteBuffer);
                            nrEncoded++;
                            outByteBuffer.Append((byte)current);
                            inCharBuffer.Next();
                            continue;
                        }

                        // sawSticky marks that the first '=' has been passed, so the first
                        // person-name component group has ended. The code-extension warning below
                        // applies only to characters before it.
                        if (current == '=')
                        {
                            sawSticky = true;
                        }

                        // '^' and '=' only act as delimiters for person names. For other values
                        // they go on to the normal converter search like any other character.
                        if (current == '^' || current == '=')
                        {
                            if (personName)
                            {
                                // PersonName delimiter: revert to the initial character set
                                // and write the delimiter as is.
                                RevertToInitial(g, outByteBuffer);
                                nrEncoded++;
                                outByteBuffer.Append((byte)current);
                                inCharBuffer.Next();
                                continue;
                            }
                        }

                        // nrEncoded is 0 only when no converter consumed anything in this pass. A
                        // non-zero count means the loop should simply try the current converters
                        // again from the new position.
                        if (nrEncoded == 0)
                        {
                            if ((current >= 0) && (current < 32))
                            {
                                // gives error if unexpected control character
                                CannotEncode(
                                    current, name,
                                    strictIllegalControlEncode, skipIllegalCharacters);

                                inCharBuffer.Next();

                                // When skipping is off, an unexpected control character is still
                                // passed through, after a revert. The raw byte is therefore never
                                // written while a code extension is active.
                                if (!skipIllegalCharacters)
                                {
                                    RevertToInitial(g, outByteBuffer);
                                    outByteBuffer.Append((byte)current);
                                }
                            }
                            else
                            {
                                // The warning is written before FindConverters changes g. The
                                // message can then name the sets that were active when the first
                                // group ran out of characters.
                                if (personName && !sawSticky)
                                {
                                    LogPersonNameFirstGroupNeedsCodeExtension(g, current, inCharBuffer);
                                }

                                FindConverters(g, current, inCharBuffer, outByteBuffer);
                            }
                        }
                    }
                }
            }

            // Revert when requested, or when an odd length cannot be padded by the current G0 set.
            if (revertAtEnd || ((outByteBuffer.Size() & 1) != 0 && (g.g0 == null || !g.g0.SupportsPadding)))
            {
                RevertToInitial(g, outByteBuffer);
            }

            return outByteBuffer;
        }
        #endregion

        #region FindConverters(CharacterConverter.CharacterConverter.Set g, char current, CharBuffer inCharBuffer, ByteBuffer outByteBuffer) 

        /// <summary>
        /// Tries to find converters in the collected character set converter list for this codec.
        /// </summary>
        /// <param name="g">a character sets of which one could be of a new unicode to dicom string.</param>
        /// <param name="current">char value.</param>
        /// <param name="inCharBuffer">the buffer holding the characters to be encoded.</param>
        /// <param name="outByteBuffer">the buffer to write the encoded bytes to.</param>
        private void FindConverters(
                CharacterConverter.CharacterConverter.Set g, 
                char current, 
                CharBuffer inCharBuffer, 
                ByteBuffer outByteBuffer)
        {
            // A G0Id or G1Id of 0 stands for an empty slot. It never matches a converter's id, so
            // an empty slot is never filled as a side effect.
            int g0Id = 0;
            if (g.g0 != null)
            {
                g0Id = g.g0.G0Id;
            }

            int g1Id = 0;
            if (g.g1 != null)
            {
                g1Id = g.g1.G1Id;
            }

            int i;

            // Converters are tried in declaration order, and the first one that can encode the
            // character wins. Putting the sets in a different order can change which escape
            // sequence is written.
            for (i = 0; i < converters.Length; i++)
            {
                CharacterConverter.CharacterConverter charConverter = converters[i];

                // Converters are loaded lazily, only when the search first reaches them.
                if (!charConverter.IsLoaded)
                {
                    charConverter.Load();
                }

                CharacterConverter.CharacterConverter.EncodingConstants result = charConverter.CanEncode(current);

                if (result != CharacterConverter.CharacterConverter.EncodingConstants.NotEncoded)
                {
                    if (result == CharacterConverter.CharacterConverter.EncodingConstants.EncodedToG0)
                    {
                        g.g0 = charConverter;
                        outByteBuffer.Append(charConverter.G0Escape);

                        // If the chosen converter also provides the G1 set that is already active,
                        // g.g1 is pointed at it. Later G1 characters then go through the same
                        // instance, and no new escape is needed.
                        if ((g1Id != 0) && (g1Id == charConverter.G1Id)) 
                        {
                            g.g1 = charConverter;
                        }

                        break;
                    }
                    else if (result == CharacterConverter.CharacterConverter.EncodingConstants.EncodedToG1)
                    {
                        g.g1 = charConverter;
                        outByteBuffer.Append(charConverter.G1Escape);

                        // This mirrors the G0 case: when the new G1 converter also supplies the
                        // active G0 set, g.g0 is switched to it too.
                        if ((g0Id != 0) && (g0Id == charConverter.G0Id))
                        {
                            g.g0 = charConverter;
                        }

                        break;
                    }
                    else
                    {                      
                        Base.Utilities.Assertion.Assert(false, "Invalid ENCODED_TO state");
                        break;
                    }
                }
            }

            // The loop ran to the end without a break only when no converter can encode the
            // character.
            if (i == converters.Length)
            {
                CannotEncode(current, name, strictIllegalCharactersEncode, skipIllegalCharacters);

                if (!skipIllegalCharacters)
                {
                    // When the character is not skipped, it still cannot be written in any set.
                    // This second call has strict set to true, so it always throws, whatever
                    // strictIllegalCharactersEncode says.
                    CannotEncode(current, name, true, skipIllegalCharacters);
                }

                // The offending character is consumed, so the encode loop in UnicodeToDicomComplex
                // keeps moving forward.
                inCharBuffer.Next();
            }
        }
        #endregion

        #region UnicodeToDicomSimple(CharBuffer inCharBuffer, ByteBuffer outByteBuffer)

        /// <summary>
        /// Special encoder for the situation without specific character sets.
        /// </summary>
        /// <param name="inCharBuffer">the CharBuffer.</param>
        /// <param name="outByteBuffer">the ByteBuffer</param>
        private void UnicodeToDicomSimple(CharBuffer inCharBuffer, ByteBuffer outByteBuffer)
        {
            CharacterConverter.CharacterConverter charConverter
                    = CharacterConverter.CharacterConverterBasics.SimpleConverter;

            while (true)
            {
                // The simple converter encodes up to the first character it cannot handle. The
                // checks below then handle that character.
                charConverter.Encode(inCharBuffer, outByteBuffer, false);

                if (inCharBuffer.AtEnd())
                {
                    break;
                }

                char current = inCharBuffer.Current();

                if (current >= 0 && current < 32)
                {
                    // control character
                    switch (current)
                    {
                        case '\n':
                        case '\f':
                        case '\r':
                            outByteBuffer.Append((byte)current);
                            break;
                        default:
                            CannotEncode(
                                    current,
                                    CharacterConverter.CharacterConverterBasics.mcsCharactersetNames[charConverter.McsId],
                                    strictIllegalControlEncode, skipIllegalCharacters);

                            if (!skipIllegalCharacters)
                            {
                                outByteBuffer.Append((byte)current);
                            }

                            break;
                    }

                    inCharBuffer.Next();
                }
                else
                {
                    // illegal character for this converter
                    CannotEncode(current,
                            CharacterConverter.CharacterConverterBasics.mcsCharactersetNames[charConverter.McsId],
                            strictIllegalCharactersEncode, skipIllegalCharacters);

                    if (!skipIllegalCharacters)
                    {
                        // A character up to 255 is passed through as its low byte. Anything larger
                        // cannot fit in one byte, so the call below always fails.
                        if (current >= 0 && current <= 255)
                        {
                            outByteBuffer.Append((byte)current);
                        }
                        else
                        {
                            CannotEncode(
                                    current, name, true, skipIllegalCharacters);
                        }
                    }

                    inCharBuffer.Next();
                }
            }
        }
        #endregion

        #region DicomToUnicodeComplex(ByteBuffer inByteBuffer, CharBuffer outCharBuffer, bool separator, bool personName)

        /// <summary>
        /// Converts a space or null padded Dicom string to a unicode string.
        /// <para><br><b>SW-UR BE-LO-0003c</b>
        /// <br>The method shall encode a string into a Dicom attribute value given the DICOM Specific Character 
        /// Set as encoding keys.
        /// Information contained in SpecificCharacterSet (0008,0005) shall be used as encoding keys.</br>
        /// 
        /// <br><b>SW-UR BE-LO_0003b</b>
        /// <br>The method shall first search all unique character converters, it shall then find the converters 
        /// that each char value can pass through by using the method 'decode'.</br>
        /// 
        /// <br><b>JaCa-UR BE-LO-0003c</b>
        /// <br>This method decodes a Dicom string provides by 'inCharBuffer'. It shall use the received array 
        /// as decode keys.
        /// Information contained in SpecificCharacterSet (0008,0005) shall be used as encode keys.</br></para>
        /// </summary>
        /// <param name="inByteBuffer">the input buffer containing the bytes to decode.</param>
        /// <param name="outCharBuffer">the output buffer to store the decoded chars in.</param>
        /// <param name="separator">Indicates if this is a multi-valued string.</param>
        /// <param name="personName">if <see langword="true"/> then nothing special is done, 
        /// otherwise the groups of the PersonName are separated,
        /// and the person name delimiter (5EH) and the component group delimiter ('=', assignment operator 3DH) 
        /// are used to revert back to the default character set.</param>
        private void DicomToUnicodeComplex(
                ByteBuffer inByteBuffer, CharBuffer outCharBuffer, bool separator, bool personName)
        {
            bool firstGroupReceived = false;
            bool usedFallback = false;
            // initial stays true until an escape appears since the last delimiter. The G1-only
            // fallback is used only while no escape has switched sets.
            bool initial = true;
            CharacterConverter.CharacterConverter.Set g = new Utilities.CharacterConverter.CharacterConverter.Set();
            GetInitialSet(g);

            // a multi-byte converter selected into both G0 and G1 decodes the whole value in one pass
            if (g.g0 == g.g1 && g.g1 is Utilities.CharacterConverter.CharacterConverterMultiByte)
            {
                g.g1.Decode(inByteBuffer, outCharBuffer, separator, personName);
            }
            else
            {
                while (inByteBuffer.NotAtEnd())
                {
                    byte current = inByteBuffer.Current();

                    if (current >= 0 && current < 32)
                    {
                        switch (current)
                        {
                            case 10:
                            case 12:
                            case 13:
                                outCharBuffer.Append((char)current);
                                inByteBuffer.Next();
                                // Line feed, form feed and carriage return reset the decoder to
                                // the initial sets, matching the encoder.
                                GetInitialSet(g);
                                initial = true;
                                continue;
                            case 27:
                                // escape indicates a switch to another encoding
                                initial = false;

                                // An escape before the first '=' of a person name means the first
                                // group uses a code extension. Depending on configuration this
                                // either fails or is logged.
                                if (personName && !firstGroupReceived)
                                {
                                    if (strictIllegalStateDecode || logIllegalDicom)
                                    {
                                        StringBuilder buffer = new StringBuilder(256);
                                        buffer.Append("escape in first group of PersonName");
                                        buffer.Append(" decoded till now: '");
                                        string previous = outCharBuffer.String;
                                        int previousLength = previous.Length;

                                        if (previousLength > 0)
                                        {
                                            bool first = true;

                                            for (int i = 0; i < previousLength; i++)
                                            {
                                                char c = previous[i];

                                                if (first)
                                                {
                                                    first = false;
                                                }
                                                else
                                                {
                                                    buffer.Append(',');
                                                }

                                                AppendCharAsHex(buffer, c);
                                            }
                                        }
                                        else
                                        {
                                            buffer.Append("<nothing>");
                                        }

                                        buffer.Append('\'');

                                        if (strictIllegalStateDecode)
                                        {
                                            Failure(buffer);
                                        }
                                        else
                                        {
                                            LogWarning(buffer);
                                        }
                                    }
                                }

                                // HandleEscape reads the escape sequence and selects converters
                                // into g, limited to allowedConverters. The newly selected
                                // converters are loaded lazily below.
                                CharacterConverter.CharacterConverterBasics.HandleEscape(inByteBuffer, g, allowedConverters);

                                if (g.g0 != null)
                                {
                                    if (!g.g0.IsLoaded)
                                    {
                                        g.g0.Load();
                                    }
                                }

                                if (g.g1 != null)
                                {
                                    if (!g.g1.IsLoaded)
                                    {
                                        g.g1.Load();
                                    }
                                }

                                continue;
                        }

                        // illegal character for all character sets
                        CannotDecode(current, g, strictIllegalControlDecode && !illegalCharsAsQMark, skipIllegalCharacters);
                        inByteBuffer.Next();

                        if (!skipIllegalCharacters)
                        {
                            int ccInt;

                            if (!illegalCharsAsQMark)
                            {
                                ccInt = current;
                            }
                            else
                            {
                                ccInt = '?';
                            }

                            char qc = (char)ccInt;
                            outCharBuffer.Append(qc);
                        }

                        continue;
                    }

                    int ct = 0;

                    // if both are the same converter, decode only once
                    if (g.g0 != null && g.g0 == g.g1)
                    {
                        ct = g.g0.Decode(inByteBuffer, outCharBuffer, separator, personName);
                    }
                    else if (CharacterConverter.CharacterConverter.IsG0(current) && g.g0 != null)
                    {
                        ct = g.g0.DecodeG0(inByteBuffer, outCharBuffer, separator, personName);
                    }
                    else if (CharacterConverter.CharacterConverter.IsG1(current))
                    {
                        if (g.g1 != null)
                        {
                            ct = g.g1.DecodeG1(inByteBuffer, outCharBuffer, separator, personName);
                        }
                        else if (fallbackForG1Only != null)
                        {
                            if (initial)
                            {
                                usedFallback = true;

                                if (!fallbackForG1Only.IsLoaded)
                                {
                                    fallbackForG1Only.Load();
                                }

                                ct = fallbackForG1Only.DecodeG1(
                                        inByteBuffer, outCharBuffer, separator, personName);
                            }
                        }
                    }

                    // ct is 0 when nothing could decode the current byte. Person-name delimiters
                    // are handled here, and everything else is reported and passed through or
                    // skipped.
                    if (ct == 0)
                    {
                        // no decoder for the code extensions used
                        if (personName && (current == (byte)'^' || current == (byte)'='))
                        {
                            outCharBuffer.Append((char)current);
                            // The first '=' ends the first component group, and after that escapes
                            // in the name are no longer reported.
                            firstGroupReceived |= current == '=';
                            GetInitialSet(g);
                            initial = true;
                        }
                        else
                        {
                            CannotDecode(current, g, strictIllegalCharactersDecode && !illegalCharsAsQMark, skipIllegalCharacters);

                            if (!skipIllegalCharacters)
                            {
                                int ccInt;

                                if (!illegalCharsAsQMark)
                                {
                                    ccInt = current;
                                }
                                else
                                {
                                    ccInt = '?';
                                }

                                char qc = (char)ccInt;
                                outCharBuffer.Append(qc);
                            }
                        }

                        // The byte is always consumed in this branch so the loop keeps moving
                        // forward.
                        inByteBuffer.Next();
                    }
                }
            }

            // logs for fallback usage only
            if (usedFallback)
            {
                StringBuilder buffer = new StringBuilder(256);
                buffer.Append("used fallback decoder ");
                buffer.Append(name);

                LogWarning(buffer);
            }
        }
        #endregion

        #region DicomToUnicodeSimple(ByteBuffer inByteBuffer, CharBuffer outCharBuffer, bool separator) 

        /// <summary>
        /// Special decoder for reading text wihout specific character sets.
        /// </summary>
        /// <param name="inByteBuffer">the input byte buffer</param>
        /// <param name="outCharBuffer">the output char buffer</param>
        /// <param name="separator">Indicates if this is a multi-valued string.</param>
        private void DicomToUnicodeSimple(ByteBuffer inByteBuffer, CharBuffer outCharBuffer, bool separator)
        {
            CharacterConverter.CharacterConverter charConverter = CharacterConverter.CharacterConverterBasics.SimpleConverter;

            while (true)
            {
                // The simple converter decodes as far as it can and stops at the first byte it
                // cannot handle. That byte is dealt with below.
                charConverter.Decode(inByteBuffer, outCharBuffer, separator, false);

                if (inByteBuffer.AtEnd())
                {
                    break;
                }

                byte current = inByteBuffer.Current();

                if (current >= 0 && current < 32)
                {
                    // control character
                    switch (current)
                    {
                        case 10:
                        case 12:
                        case 13:
                            outCharBuffer.Append((char)current);
                            break;
                        default:
                            CannotDecode(current,
                                    CharacterConverter.CharacterConverterBasics.mcsCharactersetNames[charConverter.McsId], 
                                    strictIllegalControlDecode && !illegalCharsAsQMark, skipIllegalCharacters);

                            if (!skipIllegalCharacters)
                            {
                                int ccInt;

                                if (!illegalCharsAsQMark)
                                {
                                    ccInt = current;
                                }
                                else
                                {
                                    ccInt = '?';
                                }
                                
                                char qc = (char)ccInt;
                                outCharBuffer.Append(qc);
                            }

                            break;
                    }

                    inByteBuffer.Next();
                }
                else
                {
                    CannotDecode(current,
                            CharacterConverter.CharacterConverterBasics.mcsCharactersetNames[charConverter.McsId], 
                            strictIllegalCharactersDecode && !illegalCharsAsQMark, skipIllegalCharacters);

                    if (!skipIllegalCharacters)
                    {
                        int ccInt;

                        if (!illegalCharsAsQMark)
                        {
                            ccInt = current;
                        }
                        else
                        {
                            ccInt = '?';
                        }

                        char qc = (char)ccInt;
                        outCharBuffer.Append(qc);
                    }

                    inByteBuffer.Next();
                }
            }
        }
        #endregion

        #region CannotDecode(byte current, CharacterConverter.CharacterConverter.Set g, bool strict, bool skip)

        /// <summary>
        /// Logs a failure to decode. If <see langword="true"/> is returned that means on skipped character
        /// while this method for one supporting character set methods should throw an exception.
        /// </summary>
        /// <param name="current">the character to decode.</param>
        /// <param name="g">the set of character converters to use.</param>
        /// <param name="strict">flag that indicates if the situation is tested with strict.</param>
        /// <param name="skip">flag that indicates the byte will be skipped , ex:ff.</param>
        private void CannotDecode(byte current, CharacterConverter.CharacterConverter.Set g, bool strict, bool skip)
        {
            // The G1 test picks the converter that was expected to handle the byte, so the log
            // names the right set.
            if (CharacterConverter.CharacterConverter.GambleIsG1(current))
            {
                if (g.g1 != null)
                {
                    // With a single configured set, the plain defined term is reported. Otherwise
                    // the term that includes the code extension is used.
                    if (converters.Length == 1 && g.g1.DefinedTerm != null)
                    {
                        CannotDecode(current,  g.g1.DefinedTerm, strict, skip);
                    }
                    else
                    {
                        CannotDecode(current,  g.g1.DefinedTermWithCE, strict, skip);
                    }
                }
                else
                {
                    CannotDecode(current, 
                            "<no decoder selected into G1>", strict, skip);
                }
            }
            else
            {
                if (g.g0 != null)
                {
                    if (converters.Length == 1 && g.g0.DefinedTerm != null)
                    {
                        CannotDecode(current, g.g0.DefinedTerm, strict, skip);
                    }
                    else
                    {
                        CannotDecode(current, g.g0.DefinedTermWithCE, strict, skip);
                    }
                }
                else
                {
                    CannotDecode(current, 
                            "<no decoder for G0 selected>", strict, skip);
                }
            }
        }
        #endregion

        #region CannotDecode(byte current, string decoderName, bool strict, bool skip)

        /// <summary>
        /// Logs the failure to decode.
        /// </summary>
        /// <param name="current">the character to decode.</param>
        /// <param name="decoderName">the of the decoder that failed to decode the given character.</param>
        /// <param name="strict">flag that indicates if the situation is tested with strict.</param>
        /// <param name="skip">flag that indicates the byte will be skipped , ex:ff.</param>
        private void CannotDecode(byte current, string decoderName, bool strict, bool skip)
        {
            if (strict || logIllegalDicom)
            {
                StringBuilder buffer = new StringBuilder(256);
                buffer.Append("cannot decode byte 0x");

                // The hex value is padded to two digits. For example, 0x0A is written as "0A", not
                // "A".
                if ((current & 0xF0) == 0)
                {
                    buffer.Append('0');
                }

                buffer.Append((current & 0xFF).ToString("X"));
                buffer.Append(" with ");
                buffer.Append(decoderName);

                if (strict)
                {
                    Failure(buffer);
                }
                else
                {
                    if (skip)
                    {
                        buffer.Append(", byte skipped");
                    }
                    else
                    {
                        buffer.Append(", byte passed through");
                    }

                    LogWarning(buffer);
                }
            }
        }
        #endregion

        #region LogPersonNameFirstGroupNeedsCodeExtension(CharacterConverter.CharacterConverter.Set g, char current, CharBuffer inCharBuffer)

        /// <summary>
        /// Logs on character that cannot be encoded for the first group because code extension have <see langword="false"/>.
        /// </summary>
        /// <param name="g">the set of character converters to use.</param>
        /// <param name="current">the character to encode.</param>
        /// <param name="inCharBuffer">the current buffer instance.</param>
        private void LogPersonNameFirstGroupNeedsCodeExtension(
                        CharacterConverter.CharacterConverter.Set g, char current, CharBuffer inCharBuffer)
        {
            if (strictIllegalStateEncode || logIllegalDicom)
            {
                StringBuilder buffer = new StringBuilder(256);
                buffer.Append("patient name first component group");
                buffer.Append(" cannnot be encoded with ");
                buffer.Append(converters[0].DefinedTerm);
                buffer.Append(" it also needs ");

                // This assumes g.g0 is set. When its code-extension term is missing, the G1 term
                // is used instead.
                if (g.g0.DefinedTermWithCE != null)
                {
                    buffer.Append(g.g0.DefinedTermWithCE);

                    if (g.g1 != null && g.g1.DefinedTermWithCE != null)
                    {
                        buffer.Append('/');
                        buffer.Append(g.g1.DefinedTermWithCE);
                    }
                }
                else
                {
                    buffer.Append(g.g1.DefinedTermWithCE);
                }

                buffer.Append(" offending character: ");
                AppendCharAsHex(buffer, current);

                string previous = inCharBuffer.String;
                int previousLength = previous.Length;
                buffer.Append(", first group: '");

                bool first = true;

                // Only the first component group is listed, which is the characters before the
                // first '='.
                for (int i = 0; i < previousLength; i++)
                {
                    char c = previous[i];

                    if (c == '=')
                    {
                        break;
                    }

                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        buffer.Append(',');
                    }

                    AppendCharAsHex(buffer, c);
                }

                buffer.Append('\'');

                if (strictIllegalStateEncode)
                {
                    Failure(buffer);
                }
                else
                {
                    LogWarning(buffer);
                }
            }
        }
        #endregion

        #region CannotEncode(char current, string encoderName, bool strict, bool skip) 

        /// <summary>
        /// Logs a failure to encode a certain character. If <see langword="true"/> is returned
        /// that means on skipped character
        /// while this method for one supporting character set methods should throw an exception.
        /// </summary>
        /// <param name="current">the character to encode.</param>
        /// <param name="encoderName">the of the encoder that failed to encode the given character.</param>
        /// <param name="strict">flag that indicates if the situation is tested with strict.</param>
        /// <param name="skip">flag that indicates the character will be skipped.</param>
        private void CannotEncode(char current, string encoderName, bool strict, bool skip)
        {
            if (strict || logIllegalDicom)
            {
                StringBuilder buffer = new StringBuilder(256);
                buffer.Append("cannot encode char ");
                AppendCharAsHex(buffer, current);
                buffer.Append(" with ");
                buffer.Append(encoderName);

                if (strict)
                {
                    Failure(buffer);
                }
                else
                {
                    if (skip)
                    {
                        buffer.Append(", character skipped");
                    }
                    else
                    {
                        buffer.Append(", character passed through");
                    }

                    LogWarning(buffer);
                }
            }
        }
        #endregion

        #region AppendCharAsHex(StringBuilder buffer, char current)

        /// <summary>
        /// Appenda a unicode character in its hexadecimal form to the StringBuilder.
        /// </summary>
        /// <param name="buffer">the buffer to append to.</param>
        /// <param name="current">char value.</param>
        private void AppendCharAsHex(StringBuilder buffer, char current)
        {
            buffer.Append("0x");

            // The hex value is left-padded to four digits. For example, 'A' (0x41) is written as
            // 0x0041.
            if ((current & 0xF000) == 0)
            {
                buffer.Append('0');

                if ((current & 0x0F00) == 0)
                {
                    buffer.Append('0');

                    if ((current & 0x00F0) == 0)
                    {
                        buffer.Append('0');
                    }
                }
            }

            buffer.Append(Convert.ToString((int)current, 16));
        }
        #endregion

        #region InitializeCharacterSets(string[] characterSets,string fallbackName)

        /// <summary>
        /// Mandatory initialization call for stateful objects.
        /// <para><br><b>JaCa-UR BE-LO-0003</b>
        /// <br>The copy constructor CharacterSets::CharacterSets shall initialize a new instance based on an existing instance.</br></para>
        /// </summary>
        /// <param name="characterSets">An array with the character sets to use.
        /// The object a reference to is <see langword="null"/> when the array is without an element.</param> 
        /// <param name="fallbackName">The fallback character set is used when G1 is used and no code extension have
        /// been defined for G1 with ESC.</param>
        public virtual void InitializeCharacterSets(string[] characterSets, string fallbackName)
        {
            if (fallbackName != null)
            {
                fallbackForG1Only
                        = Utilities.CharacterConverter.CharacterConverterBasics.GetByDefinedTerm(fallbackName, true);
            }
            else
            {
                fallbackName = null;
            }

            allowedConverters = new Utilities.CharacterConverter.CharacterConverterCollection();
            ArrayList newconverters;

            // No sets, or an empty array, means the default converter alone.
            if (characterSets == null || characterSets.Length == 0)
            {
                Utilities.CharacterConverter.CharacterConverter charConverter =
                        Utilities.CharacterConverter.CharacterConverterBasics.DefaultConverter;

                newconverters = new ArrayList(1);
                allowedConverters.Add(charConverter);
                newconverters.Add(charConverter);
            }
            else
            {
                int count = characterSets.Length;
                newconverters = new ArrayList(count);

                for (int i = 0; i < characterSets.Length; i++)
                {
                    string characterSet = characterSets[i];
                    Utilities.CharacterConverter.CharacterConverter charConverter = null;

                    if (characterSet == null || characterSet.Length == 0)
                    {
                        // An empty first entry stands for the default repertoire. Empty later
                        // entries are ignored, with a warning when logging is enabled.
                        if (i == 0)
                        {
                            charConverter = Utilities.CharacterConverter.CharacterConverterBasics.DefaultConverter;
                        }
                        else if (logIllegalDicom)
                        {
                            string msg = "CharacterSetArray entry is empty on position " + i;
                            LogWarning(msg);
                        }
                    }
                    else
                    {
                        // The second argument tells GetByDefinedTerm whether this is the first
                        // entry in the list.
                        charConverter = Utilities.CharacterConverter.CharacterConverterBasics.GetByDefinedTerm(
                                characterSet, i == 0);
                    }

                    if (charConverter != null)
                    {
                        // A duplicate set is kept only once, and the first position it appears in
                        // is the one that counts.
                        if (!allowedConverters.Contains(charConverter))
                        {
                            allowedConverters.Add(charConverter);
                            newconverters.Add(charConverter);
                        }
                    }
                }
            }

            int nrOfConverters = newconverters.Count;

            // converters[0] is the initial set, which GetInitialSet and RevertToInitial rely on. A
            // non-empty list always yields at least one converter, because entry 0 becomes the
            // default when it is empty.
            converters = new Utilities.CharacterConverter.CharacterConverter[nrOfConverters];
            for (int i = 0; i < nrOfConverters; i++)
            {
                Utilities.CharacterConverter.CharacterConverter charConverter = (Utilities.CharacterConverter.CharacterConverter)newconverters[i];
                converters[i] = charConverter;
            }
        }
        #endregion

        #region RevertToInitial(CharacterConverter.CharacterConverter.Set g, ByteBuffer outByteBuffer)

        /// <summary>
        /// Reverts character set usage to the state designated by the 
        /// first character converter set that was supplied at initialization.
        /// </summary>
        /// <param name="g">the character sets that will be updated to the first one in line.</param>
        /// <param name="outByteBuffer">the ByteBuffer</param>
        private void RevertToInitial(CharacterConverter.CharacterConverter.Set g, ByteBuffer outByteBuffer)
        {
            CharacterConverter.CharacterConverter charConverter = converters[0];
            int g0 = charConverter.G0Id;
            int g1 = charConverter.G1Id;

            // An escape is written only when the active set differs from the initial one. A value
            // that never switched sets gets no extra bytes.
            if (g0 != 0)
            {
                if (g.g0 == null || g0 != g.g0.G0Id)
                {
                    outByteBuffer.Append(charConverter.G0Escape);
                }

                g.g0 = charConverter;
            }
            else
            {
                g.g0 = null;
            }

            if (g1 != 0)
            {
                if (g.g1 == null || g1 != g.g1.G1Id)
                {
                    outByteBuffer.Append(charConverter.G1Escape);
                }

                g.g1 = charConverter;
            }
            else
            {
                g.g1 = null;
            }
        }
        #endregion

        #region LogWarning(StringBuilder msg)

        /// <summary>
        /// Logs a warning on the given string.
        /// </summary>
        /// <param name="msg">string builder with the buffered warning message.</param>
        private void LogWarning(StringBuilder msg)
        {
            LogWarning(msg.ToString());
        }
        #endregion

        #region LogWarning(string msg)
        
        /// <summary>
        /// Logs a warning on the given string.
        /// </summary>
        /// <param name="msg">log message.</param>
        private void LogWarning(string msg)
        {
            Log.LogWarning(LogEvent.charsetDetails, "DICOMUnicodeCodec: " + msg, null);
        }
        #endregion

        #region GetInitialSet(CharacterConverter.CharacterConverter.Set g)

        /// <summary>
        /// Retrieves the first character set declared in the constructor.
        /// </summary>
        /// <param name="g">the character sets to update to the first one.</param>
        private void GetInitialSet(CharacterConverter.CharacterConverter.Set g)
        {
            CharacterConverter.CharacterConverter charConverter = converters[0];

            // A slot is filled only if the initial converter defines that set, with G0Id or G1Id
            // other than 0. Otherwise it stays empty.
            if (charConverter.G0Id != 0) 
            {
                g.g0 = charConverter;
            }
            else
            {
                g.g0 = null;
            }

            if (charConverter.G1Id != 0) 
            {
                g.g1 = charConverter;
            }
            else
            {
                g.g1 = null;
            }

            if (!charConverter.IsLoaded) 
            {
                charConverter.Load();
            }
        }
        #endregion

        #region Failure(StringBuilder message)

        /// <summary>
        /// Reports internal failure. This method never returns normally.
        /// Used to indicate situations that should not occur.
        /// </summary>
        /// <param name="message">report message</param>
        private static void Failure(StringBuilder message)
        {
            Failure(message.ToString());
        }
        #endregion

        #region Failure(string message)

        /// <summary>
        /// Reports internal failure. This method never returns normally.
        /// Used to indicate situations that should not occur.
        /// </summary>
        /// <param name="message">report message</param>
        private static void Failure(string message)
        {
            // Failure always throws a FailException, so callers may treat code after the call as
            // unreachable.
            throw new FailException("DICOMUnicodeCodec: " + message);
        }
        #endregion

        #endregion
    }
    #endregion
    #endregion
}

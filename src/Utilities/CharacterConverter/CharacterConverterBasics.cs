using System;
using System.Globalization;
using System.Text;
using System.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Caching;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Exceptions;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
    /// <summary>
    /// Main class for en- and de-coding to and from DICOM (ISO 2022 IR 6) and Unicode. Also has support for
    /// non ISO 2022 character sets like Chinese GB 18030 and Japanese JISX 0201..0212.
    /// </summary>
    public sealed class CharacterConverterBasics
    {
        #region Constants

        /// <summary>
        /// Simple name of Loader class.
        /// </summary>
        private const string loaderName = "CharacterSetLoader";

        /// <summary>
        /// Simple name of Initializer class.
        /// </summary>
        private const string initializerName = "CharacterSetInitializer";

        #endregion

        #region Member Variables

        /// <summary>
        /// Character set names.
        /// </summary>
        public static readonly string[] mcsCharactersetNames = new string[] { "DefaultRepertoire",
        "LatinAlphabetNo1", "LatinAlphabetNo2", "LatinAlphabetNo3",
        "LatinAlphabetNo4", "Cyrillic", "Arabic", "Greek", "Hebrew",
        "LatinAlphabetNo5", "JapaneseJISX0201", "Thai", "JapaneseJISX0208",
        "JapaneseJISX0212", "KoreanKSX1001", "GB18030", "ISOIR192", "Simple ISO 6 converter" };

        /// <summary>
        /// Number of supported character sets.
        /// </summary>
        public static readonly int nrOfCharsets = mcsCharactersetNames.Length - 1;

        /// <summary>
        /// Namespace of all character set classes.
        /// </summary>
        private static string packageName;

        /// <summary>
        /// Instances of all available CharacterConverters used for fast set up.
        /// </summary>
        private static CharacterConverter[] converterInstances;

        /// <summary>
        /// Character set data indexed by their defined terms.
        /// </summary>
        private static Hashtable definedTermToCharacterSet;

        /// <summary>
        /// Tries to find the character set by parsing escape sequences in the current buffer.
        /// Contains the available character sets as their escape sequences.
        /// </summary>
        private static EscapeTree escapeTree;

        /// <summary>
        /// Array of Unicode to CharacterConverter mappings. Empty collections.
        /// </summary>
        private static CharacterConverterCollectionArray256[] unicodeToCharacterSet;

        /// <summary>
        /// Cached array of Unicode to CharacterConverter mappings.
        /// </summary>
        private static CharacterConverterCollectionArray256 cachedArray;

        /// <summary>
        /// 0th array of Unicode to CharacterConverter mappings (latin characters).
        /// </summary>
        private static CharacterConverterCollectionArray256 cachedArray0;

        /// <summary>
        /// Empty <see cref="CharacterConverter"/> collection.
        /// </summary>
        private static CharacterConverterCollection canConvertAll;

        /// <summary>
        /// Instance of the default character converter (ISO-IR-6).
        /// </summary>
        private static CharacterConverter defaultConverter;

        /// <summary>
        /// Instance of the simple character converter.
        /// </summary>
        private static CharacterConverter simpleConverter;

        /// <summary>
        /// Collection of converters that can be used as the first entry (no other converter defined)
        /// in the character sets tag.
        /// </summary>
        private static CharacterConverterCollection allowedFirstEntryConverters;

        #endregion

        /// <summary>
        /// Creates instance with all available character sets.
        /// </summary>
        static CharacterConverterBasics()
        {
            int i;

            // Latin block cache (cachedArray0) and last-used high-byte block cache (cachedArray)
            // start empty and are filled through AddUnicodeConverterEntry.
            cachedArray = null;
            cachedArray0 = null;
            canConvertAll = new CharacterConverterCollection();
            simpleConverter = new CharacterConverterSimple();
            allowedFirstEntryConverters = new CharacterConverterCollection();
            unicodeToCharacterSet = new CharacterConverterCollectionArray256[256];
            // One slot per real character set; the last name in the table gets no slot, because
            // nrOfCharsets is one less than the name count.
            converterInstances = new CharacterConverter[nrOfCharsets];
            // Capacity of twice the set count leaves room for both defined terms of each set.
            definedTermToCharacterSet = new Hashtable(nrOfCharsets * 2);
            escapeTree = new EscapeTree(CharacterConverter.escapeByte);

           string name = typeof(CharacterConverterBasics).FullName;
           int lastDot = name.LastIndexOf('.');
           // The namespace of this class; loader and initializer classes are looked up by type
           // name inside the same namespace.
           packageName = name.Substring(0, lastDot);

            for (i = 0; i < nrOfCharsets; i++)
            {
               // Runs in id order; any failure throws FailException out of the static constructor,
               // which makes the whole type unusable.
               InitializeCharacterSet(i);
            }

            // Must come after every set is registered; with fatal true, a missing "ISO_IR 6" makes
            // the type fail to initialize.
            defaultConverter = GetByDefinedTerm("ISO_IR 6", true);
        }

        /// <summary>
        /// Returns the default converter to be used.
        /// </summary>
        public static CharacterConverter DefaultConverter
        {
            get { return defaultConverter; }
        }

        /// <summary>
        /// Returns the simple converter to be used.
        /// </summary>
        public static CharacterConverter SimpleConverter
        {
            get { return simpleConverter; }
        }

        /// <summary>
        /// Gets the <see cref="CharacterConverter"/> in a collection that can be used as the first entry
        /// (no other converter defined) in the character sets tag.
        /// </summary>
        public static CharacterConverterCollection ConvertersUsableWithoutCE
        {
            get { return allowedFirstEntryConverters; }
        }

        /// <summary>
        /// Returns the character converter by the specified defined term.
        /// </summary>
        /// <param name="definedTerm">
        /// <c>String</c> representation of the defined term (defines the encoding type).
        /// </param>
        /// <param name="fatal">
        /// If set to <see langword="true"/> throws <see cref="FailException"/> if no character converter found.
        /// </param>
        public static CharacterConverter GetByDefinedTerm(string definedTerm, bool fatal)
        {
            StringBuilder message;
            CharacterConverter result = (CharacterConverter)definedTermToCharacterSet[definedTerm];
            int i;

            if (result == null)
            {
                message = new StringBuilder(256);
                message.Append("Unrecognized defined term '");
                message.Append(definedTerm);
                message.Append('\'');
                // Scans back over trailing digits only, e.g. "ISO 2022 IR 100" leaves i at the
                // last space and gives digits "100".
                for (i = definedTerm.Length - 1; i >= 0; i--)
                {
                    char ch = definedTerm[i];
                    if (ch < '0' || ch > '9') break;
                }
                // With no trailing digits this is the empty string; int.Parse then throws
                // FormatException and id becomes 0, so no fallback is tried.
                string digits = definedTerm.Substring(i + 1);
                int id;

                try
                {
                    // A digit run too long for int throws OverflowException, which is not caught
                    // here and reaches the caller.
                    id = int.Parse(digits, CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    id = 0;
                }
                // The fallback takes the first converter, in id order, whose G0 or G1 id equals
                // the trailing number.
                if (id != 0)
                {
                    int len = converterInstances.Length;

                    for (i = 0; i < len; i++)
                    {
                        CharacterConverter cs = converterInstances[i];

                        if ((cs.G0Id == id) || (cs.G1Id == id))
                        {
                            result = cs;
                            message.Append(" assuming '");
                            // The code-extension form of the term is reported when the set has no
                            // plain term, or when the input contains "2022" after its first
                            // character.
                            if ((cs.DefinedTerm == null) || (definedTerm.LastIndexOf("2022") > 0))
                            {
                                message.Append(cs.DefinedTermWithCE);
                            }
                            else
                            {
                                message.Append(cs.DefinedTerm);
                            }
                            message.Append("' is meant");
                            break;
                        }
                    }
                }
                // With fatal false, an unmatched term returns null after the warning; a matched
                // fallback is logged as a warning even when fatal is true.
                if (fatal && (result == null))
                {
                    throw new FailException(message.ToString());
                }
                Log.LogWarning(LogEvent.charsetDetails, message.ToString());
            }
            return result;
        }

        /// <summary>
        /// Gets the <see cref="CharacterConverter"/> by specified ID.
        /// </summary>
        /// <param name="mcsid">ID to look for.</param>
        public static CharacterConverter GetById(int mcsid)
        {
            // No bounds check; an id outside 0..nrOfCharsets-1 throws IndexOutOfRangeException.
            return converterInstances[mcsid];
        }

        /// <summary>
        /// Gets the full name of the class of character set with prefix as the package name.
        /// </summary>
        /// <param name="partName">Part name.</param>
        /// <param name="mcsid">ID of the character set.</param>
        /// <returns>Full class name.</returns>
        private static string GetFullName(string partName, int mcsid)
        {
            StringBuilder result = new StringBuilder(256);

            result.Append(packageName);
            result.Append('.');
            result.Append(partName);
            // Builds the class name as namespace + "." + prefix + set name, e.g.
            // "<namespace>.CharacterSetLoaderCyrillic".
            result.Append(mcsCharactersetNames[mcsid]);
            return result.ToString();
        }

        /// <summary>
        /// Returns the name of the loader class of the character set with specified mcsId.
        /// </summary>
        /// <param name="mcsid">ID of the character set.</param>
        public static string GetLoaderName(int mcsid)
        {
            return GetFullName(loaderName, mcsid);
        }

        /// <summary>
        /// Returns the name of the initializer class of the character set with specified mcsId.
        /// </summary>
        /// <param name="mcsid">ID of the character set.</param>
        public static string GetInitializerName(int mcsid)
        {
            return GetFullName(initializerName, mcsid);
        }

        /// <summary>
        /// Initializes character set with supplied ID.
        /// </summary>
        /// <param name="mcsid">ID of the character set.</param>
        private static void InitializeCharacterSet(int mcsid)
        {
            CharacterConverter cs = null;

            try
            {
                string initializerName = GetInitializerName(mcsid);
                Type initializerType = AssemblyUtil.GetType(initializerName);
                CharacterSetInitializer charSetInitializer = (CharacterSetInitializer)Activator.CreateInstance(initializerType);
                cs = charSetInitializer.Create(mcsid);
                // Only sets that have a plain defined term and support the separator may be the
                // first value of the character sets tag.
                if ((cs.DefinedTerm != null) && cs.SupportsSeparator)
                {
                    allowedFirstEntryConverters.Add(cs);
                }
            }
            catch (Exception e)
            {
                StringBuilder messageBuf = new StringBuilder(256);
                messageBuf.Append("Failed in initializing CharacterConverter ");
                messageBuf.Append(mcsCharactersetNames[mcsid]);

                Log.LogNonRecoverableError(LogEvent.charsetDetails, messageBuf.ToString(), e);
                messageBuf.Append(' ');
                messageBuf.Append(e.Message);
                throw new FailException(messageBuf.ToString(), e);
            }
            try
            {
                byte[] g0Escape = cs.G0Escape;
                byte[] g1Escape = cs.G1Escape;
                int g0Id = cs.G0Id;
                int g1Id = cs.G1Id;
                string definedTerm = cs.DefinedTerm;
                string definedTermWithCE = cs.DefinedTermWithCE;

                // Stored only after the initializer succeeded; later sets overwrite earlier ones
                // for a duplicated defined term.
                converterInstances[mcsid] = cs;
                if (definedTerm != null)
                {
                    definedTermToCharacterSet[definedTerm] = cs;
                }
                if (definedTermWithCE != null)
                {
                    definedTermToCharacterSet[definedTermWithCE] = cs;
                }
                if (g0Escape != null)
                {
                    // Escape mapping starts at index 1; element 0 is taken to be the ESC byte,
                    // which the tree root already matches.
                    escapeTree.Map(1, g0Escape, g0Id, cs, true);
                }
                if (g1Escape != null)
                {
                    escapeTree.Map(1, g1Escape, g1Id, cs, false);
                }
            }
            catch (Exception e)
            {
                StringBuilder messageBuf = new StringBuilder(256);
                messageBuf.Append("Failed to administrate ");
                messageBuf.Append(mcsCharactersetNames[mcsid]);

                Log.LogUserRecoverableError(LogEvent.charsetDetails, messageBuf.ToString(), e);
                messageBuf.Append(' ');
                messageBuf.Append(e.Message);
                throw new FailException(messageBuf.ToString(), e);
            }
        }

        /// <summary>
        /// Gets the collection of <see cref="CharacterConverter"/>'s that can encode supplied character.
        /// </summary>
        /// <param name="c">Characater to check.</param>
        public static CharacterConverterCollection GetCharacterConverters(char c)
        {
            // Splits the char into the high byte, which selects the block, and the low byte, which
            // selects the entry.
            int i1 = (c >> 8) & 0xff;
            int i2 = (c) & 0xff;

            return GetCharacterConverters(i1, i2);
        }

        /// <summary>
        /// Gets the collection of <see cref="CharacterConverter"/>'s that can encode char with supplied index.
        /// </summary>
        /// <param name="i1">High 8 bits of char.</param>
        /// <param name="i2">Low 8 bits of char.</param>
        public static CharacterConverterCollection GetCharacterConverters(int i1, int i2)
        {
            CharacterConverterCollectionArray256 cachedInIndexes;

            if (i1 == 0)
            {
                // Block 0 has its own cache, so Latin lookups do not evict the cached entry of
                // another block.
                cachedInIndexes = cachedArray0;
            }
            else
            {
                cachedInIndexes = cachedArray;
                // Single-entry cache of the last non-zero block; this is a shared static field
                // without any locking.
                if ((cachedInIndexes == null) || (cachedInIndexes.Index != i1))
                {
                    cachedInIndexes = unicodeToCharacterSet[i1];
                    cachedArray = cachedInIndexes;
                }
            }
            if (cachedInIndexes != null)
            {
                // Entries that were never filled hold the shared empty instance.
                CharacterConverterCollection result = cachedInIndexes[i2];
 
                // This Add mutates the stored collection, including the shared empty instance, so
                // every later lookup of the same slot, and of any slot still holding empty,
                // already includes the can-convert-all converters.
                result.Add(canConvertAll);
                return result;
            }
            // A block with no entries yields only the converters that encode every character.
            return canConvertAll;
        }

        /// <summary>
        /// Adds a <see cref="CharacterConverter"/> for supplied Unicode character.
        /// </summary>
        internal static void AddUnicodeConverterEntry(char c, CharacterConverter converter)
        {
            int i1 = (c >> 8) & 0xff;
            int i2 = (c) & 0xff;
            CharacterConverterCollectionArray256 cachedInIndexes;

            if (i1 == 0)
            {
                cachedInIndexes = cachedArray0;
            }
            else
            {
                cachedInIndexes = cachedArray;
                if ((cachedInIndexes == null) || (cachedInIndexes.Index != i1))
                {
                    cachedInIndexes = unicodeToCharacterSet[i1];
                    cachedArray = cachedInIndexes;
                }
            }
            if (cachedInIndexes == null)
            {
                // Blocks are created lazily when first needed; the block index is kept so the
                // cache check can compare it.
                cachedInIndexes = new CharacterConverterCollectionArray256(i1);
                unicodeToCharacterSet[i1] = cachedInIndexes;
                if (i1 == 0)
                {
                    cachedArray0 = cachedInIndexes;
                }
                else
                {
                    cachedArray = cachedInIndexes;
                }
            }

            CharacterConverterCollection item = cachedInIndexes[i2];

            // Entries still holding the shared empty instance are replaced before adding, so a
            // converter is not added to every unfilled slot.
            if (item == CharacterConverterCollection.empty)
            {
                item = new CharacterConverterCollection();
                cachedInIndexes[i2] = item;
            }
            item.Add(converter);
        }

        /// <summary>
        /// Adds a <see cref="CharacterConverter"/> for all Unicode character.
        /// </summary>
        internal static void AddUnicodeConverterEntryForAll(CharacterConverter converter)
        {
            canConvertAll.Add(converter);
        }

        /// <summary>
        /// Sets the <see cref="CharacterConverter.Set"/>'s G0 or G1 <see cref="CharacterConverter"/>
        /// by the escape sequences in the input buffer.
        /// </summary>
        /// <param name="inByteBuffer">
        /// Buffer of bytes in that the escape sequence is stored.
        /// </param>
        /// <param name="g">
        /// <see cref="CharacterConverter.Set"/> which character converter to be changed.
        /// </param>
        /// <param name="allowedConverters">
        /// <see cref="CharacterConverterCollection"/> of <see cref="CharacterConverter"/> to choose from.
        /// </param>
        public static void HandleEscape(ByteBuffer inByteBuffer, CharacterConverter.Set g, CharacterConverterCollection allowedConverters)
        {
            EscapeData ce = FindEscapeData(inByteBuffer);
            // Only converters that are both allowed and mapped to this escape sequence are
            // candidates.
            CharacterConverterCollection currentConverters = CharacterConverterCollection.Intersection(allowedConverters, ce.converters);

            if (currentConverters.IsEmpty)
            {
                if (LogEvent.charsetDetails.isOn)
                {
                    StringBuilder messageBuf = new StringBuilder(256);
                    messageBuf.Append("Escape sequence");
                    for (int i = 0; i < ce.escapeSequence.Length; i++)
                    {
                        byte b = ce.escapeSequence[i];

                        messageBuf.Append(", 0x");
                        if ((b & 0xf0) == 0)
                        {
                            messageBuf.Append('0');
                        }
                        messageBuf.Append((b & 0xff).ToString("X"));
                    }
                    messageBuf.Append(" does not map to CharacterSet");
                    messageBuf.Append(" defined in DicomSpecificCharacterSets");
                    Log.LogWarning(LogEvent.charsetDetails, messageBuf.ToString());
                }
                // With no allowed match, all converters mapped to the sequence are used anyway, so
                // unexpected data is still decoded after the warning.
                currentConverters = ce.converters.Copy();
            }

            int id, id2;

            // The escape replaces only one of G0 and G1; the other keeps its current id so the
            // search can prefer a converter that covers both.
            if (ce.g0)
            {
                id = ce.isoId;
                id2 = (g.g1 == null) ? 0 : g.g1.G1Id;
                // Cleared so the search can assign it again; if no candidate matches, it stays
                // null.
                g.g0 = null;
            }
            else
            {
                id = (g.g0 == null) ? 0 : g.g0.G0Id;
                id2 = ce.isoId;
                g.g1 = null;
            }
            FindCharacterConverterSetById(g, currentConverters, id, id2);
        }

        /// <summary>
        /// Finds <code>EscapeData</code> (binary tree of possible escape sequences).
        /// </summary>
        /// <param name="inByteBuffer">Buffer positioned at the escape sequence.</param>
        /// <returns>The matching escape data.</returns>
        private static EscapeData FindEscapeData(ByteBuffer inByteBuffer)
        {
            ByteBuffer escapeSequenceMatched = ByteBuffer.Alloc(4);
            EscapeData currentLevel = null;

            try
            {
                // The first byte is consumed; on failure the cursor is moved back by one, while
                // bytes consumed inside the tree walk are not restored.
                byte b = inByteBuffer.Next();

                escapeSequenceMatched.Append(b);
                if (b == 27)   // 27==escapeByte
                {
                    currentLevel = escapeTree.GetEscapeData(inByteBuffer, escapeSequenceMatched);
                }
                if (currentLevel == null)
                {
                    inByteBuffer.Previous();

                    StringBuilder messageBuf = new StringBuilder(256);
                    messageBuf.Append("Unsupported escape sequence");
                    escapeSequenceMatched.First();
                    while (escapeSequenceMatched.NotAtEnd())
                    {
                        b = escapeSequenceMatched.Next();
                        if ((b & 0xf0) == 0)
                        {
                            messageBuf.Append(", 0x0");
                        }
                        else
                        {
                            messageBuf.Append(", 0x");
                        }
                        messageBuf.Append((b & 0xff).ToString("X"));
                    }
                    // Thrown for a non-ESC first byte or a sequence not in the tree; the message
                    // lists the matched bytes in hex.
                    throw new FailException(messageBuf.ToString());
                }
            }
            finally
            {
                // Frees the scratch buffer on both the success path and the throw path.
                escapeSequenceMatched.Free();
            }
            return currentLevel;
        }

        /// <summary>
        /// Gets <see cref="CharacterConverter.Set"/>'s G0 and G1 <see cref="CharacterConverter"/>'s
        /// by their IDs.
        /// </summary>
        /// <param name="g"><see cref="CharacterConverter.Set"/> to be changed.</param>
        /// <param name="convertersToTest">
        /// A <see cref="CharacterConverterCollection"/> wich contains all possible instances to be checked.
        /// </param>
        /// <param name="g0Id">ID of G0 to be assigned.</param>
        /// <param name="g1Id">ID of G1 to be assigned.</param>
        private static void FindCharacterConverterSetById(CharacterConverter.Set g, CharacterConverterCollection convertersToTest,
            int g0Id, int g1Id)
        {
            IEnumerator enumerator = convertersToTest.EnumBits();

            while (enumerator.MoveNext())
            {
                CharacterConverter cs = (CharacterConverter)enumerator.Current;
                int csG0Id = cs.G0Id;
                int csG1Id = cs.G1Id;

                // An exact match on both ids wins at once; otherwise the first converter, in id
                // order, matching either id fills each still-empty slot.
                if ((csG0Id == g0Id) && (csG1Id == g1Id))
                {
                   if (g0Id != 0) g.g0 = cs;
                   if (g1Id != 0) g.g1 = cs;
                   break;
                }

                if ((g.g0 == null) && (g0Id != 0) && (csG0Id == g0Id))
                {
                    g.g0 = cs;
                }
                if ((g.g1 == null) && (g1Id != 0) && (csG1Id == g1Id))
                {
                    g.g1 = cs;
                }
            }
        }

        /// <summary>
        /// Abstract escape sequence base class.
        /// </summary>
        internal abstract class EscapeBase
        {
            protected internal byte id;

            public abstract void Map(int current, byte[] escapeSequence, int isoId, CharacterConverter converter, bool g0);

            public abstract EscapeData GetEscapeData(ByteBuffer inByteBuffer, ByteBuffer escapeSequenceMatched);

            protected EscapeBase(byte theId)
            {
                id = theId;
            }
        }

        /// <summary>
        /// Escape sequence chain leaf element.
        /// </summary>
        internal class EscapeData : EscapeBase
        {
            protected internal byte[] escapeSequence;
            protected internal int isoId;
            protected internal bool g0;
            protected internal CharacterConverterCollection converters = new CharacterConverterCollection();

            internal EscapeData(byte id)
                : base(id)
            {
            }

            public override EscapeData GetEscapeData(ByteBuffer inByteBuffer, ByteBuffer escapeSequenceMatched)
            {
                return this;
            }

            public override void Map(int current, byte[] theEscapeSequence, int theIsoId, CharacterConverter theConverter, bool theG0)
            {
                escapeSequence = theEscapeSequence;
                isoId = theIsoId;
                g0 = theG0;
                // The same sequence mapped by several sets collects all of them; id and G0 flag
                // are taken from the last mapping.
                converters.Add(theConverter);
            }
        }

        /// <summary>
        /// Escape sequence chain.
        /// </summary>
        internal class EscapeTree : EscapeBase
        {
            private ArrayList children;

            internal EscapeTree(byte id)
                : base(id)
            {
            }

            public override EscapeData GetEscapeData(ByteBuffer inByteBuffer, ByteBuffer escapeSequenceMatched)
            {
                // Each tree level consumes one byte; an unknown byte is pushed back and null is
                // returned.
                byte b = inByteBuffer.Next();

                escapeSequenceMatched.Append(b);
                int size = children.Count;

                for (int i = 0; i < size; i++)
                {
                    EscapeBase child = (EscapeBase)children[i];

                    if (child.id == b)
                    {
                        return child.GetEscapeData(inByteBuffer, escapeSequenceMatched);
                    }
                }
                inByteBuffer.Previous();
                return null;
            }

            public override void Map(int current, byte[] escapeSequence, int isoId, CharacterConverter converter, bool g0)
            {
                // Escape sequences that share a prefix share tree nodes; the last byte ends in an
                // EscapeData leaf.
                byte b = escapeSequence[current];

                if (children == null)
                {
                    children = new ArrayList();
                }
                EscapeBase child = null;
                int len = children.Count;

                for (int i = 0; i < len; i++)
                {
                    child = (EscapeBase)children[i];
                    if (child.id == b)
                    {
                        break;
                    }
                    child = null;
                }
                if (child == null)
                {
                    // A sequence that is a prefix of a longer one mapped earlier reuses the
                    // existing inner node, so the shorter sequence never gets its own leaf.
                    if ((current + 1) == escapeSequence.Length)
                    {
                        child = new EscapeData(b);
                    }
                    else
                    {
                        child = new EscapeTree(b);
                    }
                    children.Add(child);
                }
                child.Map(current + 1, escapeSequence, isoId, converter, g0);
            }
        }

        /// <summary>
        /// Regular array of 256 <code>CharacterConverterCollection</code> elements
        /// with some additional information.
        /// </summary>
        internal class CharacterConverterCollectionArray256
        {
            private int index;
            private CharacterConverterCollection[] data;

            public int Index
            {
                get { return index; }
            }

            [System.Runtime.CompilerServices.IndexerName("CachedInfo")]
            public CharacterConverterCollection this[int theIndex]
            {
                get { return data[theIndex]; }
                set { data[theIndex] = value; }
            }

            public CharacterConverterCollectionArray256(int theIndex)
            {
                index = theIndex;
                data = new CharacterConverterCollection[256];
                for (int i = 0; i < 256; i++)
                {
                    // All 256 slots start as the shared empty instance, which
                    // AddUnicodeConverterEntry compares by reference.
                    data[i] = CharacterConverterCollection.empty;
                }
            }
        }
    }
}

using System;
using System.Collections;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
    /// <summary>
    /// Represents a collection of <see cref="CharacterConverter"/>'s.
    /// </summary>
    public sealed class CharacterConverterCollection
    {
        #region Member Variables

        /// <summary>
        /// Empty collection.
        /// </summary>
        public static readonly CharacterConverterCollection empty;

        /// <summary>
        /// Collection of all available character converters.
        /// </summary>
        private static CharacterConverterCollection all;

        /// <summary>
        /// All <see cref="CharacterConverter"/> bits collection.
        /// </summary>
        private static int allCharacterConverterBits;

        /// <summary>
        /// Collection of converters.
        /// </summary>
        private int bits;

        #endregion

        /// <summary>
        /// Returns an instance that is intersection of two <see cref="CharacterConverterCollection"/>s.
        /// </summary>
        /// <param name="collection1">First <see cref="CharacterConverterCollection"/>.</param>
        /// <param name="collection2">Second <see cref="CharacterConverterCollection"/>.</param>
        public static CharacterConverterCollection Intersection(CharacterConverterCollection collection1,
            CharacterConverterCollection collection2)
        {
            // Returns a new instance; neither input is changed.
            return new CharacterConverterCollection(collection1.bits & collection2.bits);
        }

        /// <summary>
        /// Static constructor.
        /// </summary>
        static CharacterConverterCollection()
        {
            empty = new CharacterConverterCollection();
            // Sets the low nrOfCharsets bits, e.g. 17 sets give 0x1FFFF.
            for (int i = 0; i < CharacterConverterBasics.nrOfCharsets; i++)
            {
                allCharacterConverterBits <<= 1;
                allCharacterConverterBits |= 1;
            }
            all = new CharacterConverterCollection(allCharacterConverterBits);
        }

        /// <summary>
        /// Creates empty <see cref="CharacterConverterCollection"/> instance.
        /// </summary>
        public CharacterConverterCollection()
        {
            bits = 0;
        }

        /// <summary>
        /// Creates non empty instance.
        /// </summary>
        /// <param name="theBits">
        /// <see cref="CharacterConverter"/> bits to be added to the collection.
        /// </param>
        private CharacterConverterCollection(int theBits)
        {
            bits = theBits;
        }

        /// <summary>
        /// Duplicates <see cref="CharacterConverterCollection"/> instance with exactly the same content.
        /// </summary>
        public CharacterConverterCollection Copy()
        {
            return new CharacterConverterCollection(bits);
        }

        /// <summary>
        /// Checks if specified object is equal to this <see cref="CharacterConverterCollection"/>.
        /// </summary>
        /// <param name="other">Object to be compared.</param>
        public bool Equals(CharacterConverterCollection other)
        {
            // The argument is not null-checked; passing null throws NullReferenceException.
            return (bits == other.bits);
        }

        /// <summary>
        /// Checks if this collection contains specified <see cref="CharacterConverter"/>.
        /// </summary>
        /// <param name="converter"><see cref="CharacterConverter"/> to be checked.</param>
        public bool Contains(CharacterConverter converter)
        {
            return ((bits & converter.McsIdAsBit) != 0);
        }

        /// <summary>
        /// Adds <see cref="CharacterConverter"/> to this collection.
        /// </summary>
        /// <param name="converter"><see cref="CharacterConverter"/> to be added.</param>
        public void Add(CharacterConverter converter)
        {
            // Adding the same converter twice has no effect, because this is a bit OR.
            bits |= converter.McsIdAsBit;
        }

        /// <summary>
        /// Adds <see cref="CharacterConverter"/>s to this collection.
        /// </summary>
        /// <param name="collection">Collection of <see cref="CharacterConverter"/>s to be added.</param>
        public void Add(CharacterConverterCollection collection)
        {
            bits |= collection.bits;
        }

        /// <summary>
        /// Checks if this collection is empty.
        /// </summary>
        public bool IsEmpty
        {
            get { return (bits == 0); }
        }

        /// <summary>
        /// Returns an inversion of this collection. Current instance is not changed.
        /// </summary>
        /// <returns><see cref="CharacterConverterCollection"/> inversion instance.</returns>
        public CharacterConverterCollection Inversion()
        {
            // Masked so bits of ids outside the known sets never appear in the result.
            return new CharacterConverterCollection(~bits & allCharacterConverterBits);
        }

        /// <summary>
        /// Intersects this collection with the specified one.
        /// </summary>
        /// <param name="other">Collection to intersect with.</param>
        public void Intersect(CharacterConverterCollection other)
        {
            bits &= other.bits;
        }

        /// <summary>
        /// Checks if the intersection of this collection and the specified one is empty.
        /// </summary>
        /// <param name="collection">Collection to intersect with.</param>
        public bool IntersectionIsEmpty(CharacterConverterCollection collection)
        {
            return (bits & collection.bits) == 0;
        }

        /// <summary>
        /// Checks if the intersection of this collection and the specified one is not empty.
        /// </summary>
        /// <param name="collection">Collection to intersect with.</param>
        public bool IntersectionIsNotEmpty(CharacterConverterCollection collection)
        {
            return (bits & collection.bits) != 0;
        }

        /// <summary>
        /// Creates an enumeration of this collection.
        /// </summary>
        public IEnumerator EnumBits()
        {
            return new Enum(bits);
        }

        /// <summary>
        /// Enumerator of <see cref="CharacterConverterCollection"/>.
        /// </summary>
        internal class Enum : IEnumerator
        {
            object current;
            internal int mcsid;
            internal int shiftBits;

            public bool MoveNext()
            {
                bool hasMoreElements = HasMoreElements();
                if (hasMoreElements)
                {
                    current = NextElement();
                }
                return hasMoreElements;
            }

            public void Reset()
            {
                // Reset only clears Current; the remaining bits and the id counter are not
                // rewound, so enumeration does not start over.
                current = null;
            }

            public Object Current
            {
                get
                {
                    return current;
                }
            }

            /// <summary>
            /// Creates an enumerator over the supplied bits.
            /// </summary>
            /// <param name="bits">Bits of the converters to enumerate.</param>
            internal Enum(int bits)
            {
                shiftBits = bits;
                mcsid = 0;
            }

            public bool HasMoreElements()
            {
                return (shiftBits != 0);
            }

            public object NextElement()
            {
                CharacterConverter result = null;

                if (shiftBits == 0)
                {
                    throw new ArgumentOutOfRangeException();
                }
                // Skips the zero bits, so the converter ids come out in ascending order; e.g. bits
                // 0b1010 give ids 1 and 3.
                while ((shiftBits & 1) == 0)
                {
                    shiftBits >>= 1;
                    mcsid++;
                }
                // The id is resolved through the registry, so every set bit must belong to a
                // registered converter.
                result = CharacterConverterBasics.GetById(mcsid);
                shiftBits >>= 1;
                mcsid++;
                return result;
            }
        }
    }
}

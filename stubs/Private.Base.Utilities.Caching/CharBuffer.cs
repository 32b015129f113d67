// Stand-in for the platform's reusable char buffer: a growable char sequence with a read cursor (Next/Previous/Current), read back as a string or split into values.
using System;
using System.Collections.Generic;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Caching
{
    public class CharBuffer
    {
        // The content is data[0..size); pos is the read cursor.
        private char[] data;
        private int size;
        private int pos;

        private CharBuffer(int capacity)
        {
            data = new char[Math.Max(capacity, 1)];
        }

        /// <summary>An empty buffer with room for capacity chars.</summary>
        public static CharBuffer Alloc(int capacity)
        {
            return new CharBuffer(capacity);
        }

        /// <summary>A buffer holding the chars of the string, cursor at the first char.</summary>
        public static CharBuffer Alloc(string value)
        {
            CharBuffer buffer = new CharBuffer(value == null ? 0 : value.Length);
            buffer.Wrap(value);
            return buffer;
        }

        /// <summary>Makes the chars of the string (null: none) the content, cursor at the first char.</summary>
        public void Wrap(string value)
        {
            size = pos = 0;
            if (value != null)
            {
                Reserve(value.Length);
                value.CopyTo(0, data, 0, value.Length);
                size = value.Length;
            }
        }

        /// <summary>The whole content.</summary>
        public string String
        {
            get { return new string(data, 0, size); }
        }

        public void Clear()
        {
            size = pos = 0;
        }

        /// <summary>Gives the buffer up; its content is dropped.</summary>
        public void Free()
        {
            Clear();
        }

        public void Append(char c)
        {
            Reserve(1);
            data[size++] = c;
        }

        public void Append(char[] chars)
        {
            Reserve(chars.Length);
            Array.Copy(chars, 0, data, size, chars.Length);
            size += chars.Length;
        }

        private void Reserve(int extra)
        {
            if (size + extra > data.Length)
            {
                Array.Resize(ref data, Math.Max(size + extra, data.Length * 2));
            }
        }

        /// <summary>Puts the cursor on the first char.</summary>
        public void First()
        {
            pos = 0;
        }

        /// <summary>Returns the char under the cursor and moves past it.</summary>
        public char Next()
        {
            if (pos >= size)
            {
                throw new IndexOutOfRangeException("CharBuffer read past its end");
            }
            return data[pos++];
        }

        /// <summary>Moves the cursor back one char and returns that char.</summary>
        public char Previous()
        {
            if (pos <= 0)
            {
                throw new IndexOutOfRangeException("CharBuffer read before its start");
            }
            return data[--pos];
        }

        /// <summary>Returns the char under the cursor without moving.</summary>
        public char Current()
        {
            if (pos >= size)
            {
                throw new IndexOutOfRangeException("CharBuffer read past its end");
            }
            return data[pos];
        }

        public bool AtEnd()
        {
            return pos >= size;
        }

        public bool NotAtEnd()
        {
            return pos < size;
        }

        /// <summary>The content cut at each separator; an empty buffer gives no values.</summary>
        public string[] Split(char separator)
        {
            return SplitAndTrim(separator, separator, false, false);
        }

        /// <summary>
        /// The content cut at each separator, each value stripped of the trim char at its start
        /// (if leading) and end (if trailing); an empty buffer gives no values.
        /// </summary>
        public string[] SplitAndTrim(char separator, char trim, bool leading, bool trailing)
        {
            List<string> values = new List<string>();
            if (size == 0)
            {
                return values.ToArray();
            }

            int from = 0;
            for (int i = 0; i <= size; i++)
            {
                if (i == size || data[i] == separator)
                {
                    int first = from;
                    int last = i;
                    while (leading && first < last && data[first] == trim)
                    {
                        first++;
                    }
                    while (trailing && last > first && data[last - 1] == trim)
                    {
                        last--;
                    }
                    values.Add(new string(data, first, last - first));
                    from = i + 1;
                }
            }
            return values.ToArray();
        }
    }
}

// Stand-in for the platform's reusable byte buffer: a growable byte sequence with a read cursor (Next/Previous/Current) that can also wrap a caller's array.
using System;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Caching
{
    public class ByteBuffer
    {
        private static readonly byte[] empty = new byte[0];

        // The content is data[start..end); pos is the cursor relative to start. A wrapped array is
        // not owned and is copied before the first Append.
        private byte[] data;
        private int start;
        private int end;
        private int pos;
        private bool owned;

        private ByteBuffer(byte[] data, int end, bool owned)
        {
            this.data = data;
            this.end = end;
            this.owned = owned;
        }

        /// <summary>An empty buffer with room for capacity bytes.</summary>
        public static ByteBuffer Alloc(int capacity)
        {
            return new ByteBuffer(new byte[Math.Max(capacity, 1)], 0, true);
        }

        /// <summary>A buffer wrapping the given bytes, cursor at the first byte.</summary>
        public static ByteBuffer Alloc(byte[] bytes)
        {
            ByteBuffer buffer = Alloc(0);
            buffer.Wrap(bytes);
            return buffer;
        }

        /// <summary>Makes the given bytes (null: none) the content, without copying, cursor at the first byte.</summary>
        public void Wrap(byte[] bytes)
        {
            data = bytes ?? empty;
            start = 0;
            end = data.Length;
            pos = 0;
            owned = false;
        }

        public int Size()
        {
            return end - start;
        }

        public void Clear()
        {
            start = end = pos = 0;
            if (!owned)
            {
                data = new byte[16];
                owned = true;
            }
        }

        /// <summary>Gives the buffer up; its content is dropped.</summary>
        public void Free()
        {
            data = empty;
            start = end = pos = 0;
            owned = false;
        }

        public void Append(byte b)
        {
            Reserve(1);
            data[end++] = b;
        }

        public void Append(byte[] bytes)
        {
            Reserve(bytes.Length);
            Array.Copy(bytes, 0, data, end, bytes.Length);
            end += bytes.Length;
        }

        private void Reserve(int extra)
        {
            if (owned && end + extra <= data.Length)
            {
                return;
            }

            byte[] grown = new byte[Math.Max(Size() + extra, data.Length * 2)];
            Array.Copy(data, start, grown, 0, Size());
            end = Size();
            start = 0;
            data = grown;
            owned = true;
        }

        /// <summary>A copy of the content.</summary>
        public byte[] GetBytes()
        {
            byte[] result = new byte[Size()];
            Array.Copy(data, start, result, 0, result.Length);
            return result;
        }

        /// <summary>Puts the cursor on the first byte.</summary>
        public void First()
        {
            pos = 0;
        }

        /// <summary>Puts the cursor on the last byte and returns it.</summary>
        public byte Last()
        {
            pos = Size() - 1;
            return data[start + pos];
        }

        /// <summary>Returns the byte under the cursor and moves past it.</summary>
        public byte Next()
        {
            if (pos >= Size())
            {
                throw new IndexOutOfRangeException("ByteBuffer read past its end");
            }
            return data[start + pos++];
        }

        /// <summary>Moves the cursor back one byte and returns that byte.</summary>
        public byte Previous()
        {
            if (pos <= 0)
            {
                throw new IndexOutOfRangeException("ByteBuffer read before its start");
            }
            return data[start + --pos];
        }

        /// <summary>Returns the byte under the cursor without moving.</summary>
        public byte Current()
        {
            if (pos >= Size())
            {
                throw new IndexOutOfRangeException("ByteBuffer read past its end");
            }
            return data[start + pos];
        }

        public bool AtEnd()
        {
            return pos >= Size();
        }

        public bool NotAtEnd()
        {
            return pos < Size();
        }

        public void RemoveFirst()
        {
            if (Size() > 0)
            {
                start++;
                pos = Math.Max(0, pos - 1);
            }
        }

        public void RemoveLast()
        {
            if (Size() > 0)
            {
                end--;
                pos = Math.Min(pos, Size());
            }
        }

        /// <summary>Removes every leading byte equal to b.</summary>
        public void TrimLeading(byte b)
        {
            while (Size() > 0 && data[start] == b)
            {
                RemoveFirst();
            }
        }

        /// <summary>Removes every trailing byte equal to b.</summary>
        public void TrimTrailing(byte b)
        {
            while (Size() > 0 && data[end - 1] == b)
            {
                RemoveLast();
            }
        }
    }
}

// Stand-in for the platform's byte output stream interface (the writing side of its I/O layer); the Final variants mark the last bytes of a message.
namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.IO
{
    public interface IByteOutputStream
    {
        void WriteByte(byte b);
        void WriteFinalByte(byte b);
        /// <summary>Writes length bytes of byteData from offset.</summary>
        void WriteBytes(int length, int offset, byte[] byteData);
        void WriteFinalBytes(int length, int offset, byte[] byteData);
    }
}

// Stand-in for the platform's native copy helpers: element-wise copies between primitive arrays of the same size.
namespace Zentevik.EvvaVex.Private.Base.Utilities.NativeUtilities
{
    public static class Copy
    {
        /// <summary>Copies the bit patterns of the shorts into the ushorts (up to the shorter length).</summary>
        public static void Int16sToUInt16s(short[] source, ushort[] destination)
        {
            int n = System.Math.Min(source.Length, destination.Length);
            for (int i = 0; i < n; i++) destination[i] = unchecked((ushort)source[i]);
        }

        /// <summary>Copies the bit patterns of the ints into the uints (up to the shorter length).</summary>
        public static void Int32sToUInt32s(int[] source, uint[] destination)
        {
            int n = System.Math.Min(source.Length, destination.Length);
            for (int i = 0; i < n; i++) destination[i] = unchecked((uint)source[i]);
        }
    }
}

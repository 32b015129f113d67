/*
 * Renders data objects and their attributes as human-readable text on a TextWriter, which wraps
 * either a caller-supplied stream or an in-memory buffer created on demand. PrintDataObject sorts
 * an object's attributes and passes each one to PrintDataAttribute. That method prints a header
 * line, then the raw DICOM value bytes decoded by value representation through PrintDICOMValue,
 * then the decoded value through PrintDataAttributeValue; sequence values recurse back into
 * PrintDataObject. The writer, its target stream and the encoding mode are instance state shared
 * by every print method, and the encoding is fixed at the moment OutputStream is assigned. Long
 * arrays are cut to a configured element count and marked with ".....".
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using Convert = System.Convert;

using Zentevik.EvvaVex.Public.Types;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

using Zentevik.EvvaVex.Private.Interfaces;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.DataAccess;
using Zentevik.EvvaVex.Private.Base.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;

using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    /// <summary>
    /// Prints a DICOMObject (an attribute) to a TextWriter in a human readable format.
    /// </summary>
    public class DICOMObjectPrintWriter : IDICOMObjectPrintWriter
    {
        #region Constructors

        /// <summary>
        /// class instatiation
        /// </summary>
        /// <param name="outputStream"> an output stream </param>
        public DICOMObjectPrintWriter(Stream outputStream)
        {
            // Goes through the OutputStream setter, so the writer is created here with whatever
            // mode the instance holds at this point, which is the static default because no
            // UnicodeMode can have been set yet.
            OutputStream = outputStream;
        }

        /// <summary>
        /// class instatiation
        /// </summary>
        public DICOMObjectPrintWriter()
        {
        }

        /// <summary>
        /// setter for a output stream
        /// </summary>
        virtual public Stream OutputStream
        {
            // Every assignment replaces both the target stream and the writer, so text already
            // buffered in an earlier writer and not flushed is left behind. Set UnicodeMode before
            // assigning a stream, because the mode is read only here.
            set 
            {
                outStream = value;
                if (outputModeASCII)
                {
                    // StreamWriter(Stream) encodes as UTF-8 by default, so "ASCII" mode still
                    // writes non-ASCII characters as multi-byte sequences rather than rejecting
                    // them.
                    this.pw = new StreamWriter(value);
                }
                else
                {
                    try
                    {
                        pw = new UnicodeWriter(value);
                    }
                    catch (IOException e)
                    {
                        // The log entry is written only when this event category is switched on;
                        // the exception below is thrown either way.
                        if (LogEvent.unknown.isOn)
                        {
                            Log.LogInfo(LogEvent.unknown, "Failure in creating UnicodeWriter", e);
                        }
                        // The IOException is kept as the inner exception, so callers see a
                        // FailException whose message names the original exception type.
                        throw new Zentevik.EvvaVex.Public.Exceptions.FailException("Failure in creating UnicodeWriter, Caught exception: " + e.GetType().FullName, e);
                    }
                }
            }
        }

        /// <summary>
        /// getter/setter for a bool that inidicates that the stream will be unercoded or ascii encoded.
        /// </summary>
        virtual public bool UnicodeMode
        {
            get
            {
                // The flag is stored inverted: outputModeASCII true means UnicodeMode false.
                return (!outputModeASCII);
            }
            set
            {
                // Only records the choice. A writer that already exists keeps its encoding until
                // OutputStream is assigned again.
                this.outputModeASCII = (!value);
            }
        }

        /// <summary>
        /// get as bytes
        /// </summary>
        /// <returns> a bytes array </returns>
        virtual public byte[] AsBytes()
        {
            // On an instance that has no writer yet, this creates an empty MemoryStream, so the
            // result is an empty array rather than null.
            EnsureWriter();
            if (outStream is MemoryStream)
            {
                // Returns whatever has reached the stream so far; text still buffered in the
                // writer appears only after Flush, which the PrintDataObject methods call at their
                // end.
                return ((MemoryStream)outStream).ToArray();
            }
            // Bytes can only be recovered from a MemoryStream; for any other stream the caller
            // gets null.
            return null;
        }

        /// <summary>
        /// as string (converts a string)
        /// </summary>
        /// <returns> a string </returns>
        virtual public string AsString()
        {
            // Same text as ToString, including the lazy creation of an empty in-memory buffer.
            return ToString();
        }

        #endregion

        #region Object - Methods Overriden

        public override string ToString()
        {
            // Guarantees outStream is set, so a fresh instance returns an empty string instead of
            // failing on a null stream.
            EnsureWriter();
            MemoryStream ms = outStream as MemoryStream;
            if (ms != null)
            {
                // Rewinds so the whole buffer is read, not just what lies after the last write
                // position.
                ms.Position = 0;
                return new StreamReader(ms).ReadToEnd();
            }

            // For a non-memory stream the printed text is not recoverable, and the stream's own
            // ToString result is returned instead.
            return outStream.ToString();
        }

        #endregion

        #region Private - initiation

        /// <summary>
        /// Make sure we have a writer.
        /// </summary>
        private void EnsureWriter()
        {
            if (pw == null)
            {
                // Assigning through the property builds the writer in the current mode, so
                // printing without a stream collects the text in memory for AsString, AsBytes or
                // ToString.
                OutputStream = new MemoryStream();
            }
        }

        #endregion

        #region Private - Constants

        /// <summary>
        /// Read once when the type is initialised; it is the largest number of elements, or of
        /// bytes for byte data, that any array printer shows, 32 unless configured otherwise.
        /// </summary>
        private static int arrayShowLimit = Private.Base.Utilities.BootStrapping.Wall.RootGetInt("DICOMObjectPrintWriter", "arrayShowLimit", 32);
        /// <summary>
        /// Default for every new instance's mode flag; true selects StreamWriter over
        /// UnicodeWriter.
        /// </summary>
        private static bool outputModeASCIIDefault = Private.Base.Utilities.BootStrapping.Wall.RootGetBoolean("DICOMObjectPrintWriterASCII", true);

        #endregion

        #region Private - TextWriter pw

        /// <summary>
        /// Created by the OutputStream setter or lazily by EnsureWriter; every print method writes
        /// through it and assumes it is not null.
        /// </summary>
        private TextWriter pw;
        /// <summary>
        /// Kept next to the writer so AsBytes and ToString can read back in-memory output.
        /// </summary>
        private Stream outStream;
        private bool outputModeASCII = outputModeASCIIDefault;

        #endregion

        #region public - Printing Support

        #region IDicomValue Printing

        /// <summary>
        /// Prints the raw bytes of a text-valued DICOM element as one bracketed string. The caller
        /// passes length equal to bytes.Length and has already rejected empty arrays, so
        /// bytes[length - 1] is always in range.
        /// </summary>
        private void PrintStringValues(byte[] bytes, int length)
        {
            pw.Write("[");
            if (bytes[length - 1] == 0)
            {
                // Skip trailing byte that is zero
                // See Part 5: PS3.5/2007 - page 8 section 4 and 6.1.2.5
                pw.Write(StringResourcesReducer.CreateNewString(bytes, 0, length - 1));
                // The extra space before the closing bracket keeps the printed width the same as
                // the untrimmed bytes had.
                pw.WriteLine(" ]");
            }
            else
            {
                // No trailing zero, so all length bytes are turned into text.
                pw.Write(StringResourcesReducer.CreateNewString(bytes, 0, length));
                pw.WriteLine("]");
            }
        }

        /// <summary>
        /// Decodes raw 16-bit values two bytes at a time in the byte order the caller gives,
        /// printing each as decimal and padded hex; the same routine serves signed and unsigned
        /// representations.
        /// </summary>
        private void PrintShortValues(byte[] bytes, int length, bool hasDICOMByteOrder, bool isUnsigned)
        {
            // Drops an odd trailing byte so every pass has a full pair: for 5 bytes, length
            // becomes 4 and two values are printed.
            length = (length / 2) * 2;

            // The cap counts bytes, two per value, so at most arrayShowLimit values appear before
            // ".....".
            bool limit = length > (arrayShowLimit * 2);
            if (limit)
            {
                length = (arrayShowLimit * 2);
            }

            // Shorts can be unsigned
            for (int i = 0; i < length; i++)
            {
                // Each pass consumes two bytes, one through the i++ in the body and one through
                // the loop header.
                short sValue;

                // The next two lines are 'exactly' the same as below, we are just
                // avoiding conversion of bytes into shorts so we could print also unsigned shorts
                int sValueLowByte = bytes[i++] & 0xFF;
                int sValueHighByte = bytes[i] & 0xFF;

                if (hasDICOMByteOrder)
                {
                    // Little-endian: bytes 0x34, 0x12 become 0x1234, which is 4660.
                    sValue = (short)((sValueHighByte) << 8 | sValueLowByte);
                }
                else
                {
                    // Big-endian: the first byte is the high byte, so 0x12, 0x34 gives 0x1234.
                    sValue = (short)((sValueLowByte) << 8 | sValueHighByte);
                }

                pw.Write("[");
                if (isUnsigned)
                {
                    // Masking widens to int without sign extension, so bytes 0xFF, 0xFF print
                    // 65535 for an unsigned value instead of -1.
                    pw.Write(sValue & 0xFFFF);
                }
                else
                {
                    // For signed values the cast to int keeps the sign, so the same bytes print
                    // -1.
                    pw.Write((int)sValue);
                }
                pw.Write(" = ");
                // Calls the short overload, which always pads to four hex digits: 0x000a, 0xffff.
                pw.Write(ToHexString(sValue));
                pw.Write("]");
            }

            if (limit)
            {
                // Marks that values beyond the limit exist and were left out.
                pw.Write(".....");
            }

            pw.WriteLine("");
        }

        /// <summary>
        /// Decodes raw attribute-tag values: each 4-byte unit holds a 16-bit group followed by a
        /// 16-bit element, each half in the given byte order.
        /// </summary>
        private void PrintATValues(byte[] bytes, int length, bool hasDICOMByteOrder)
        {
            // Ignores a trailing partial tag, so 10 bytes yield two tags.
            length = (length / 4) * 4; // an AT has always a 32 bit length

            // AT coded uint32 with first high 16 bits, then low 16 bits

            bool limit = length > (arrayShowLimit * 4);
            // The cap is in bytes, four per tag, so at most arrayShowLimit tags are shown.
            if (limit)
            {
                length = (arrayShowLimit * 4);
            }

            for (int i = 0; i < length; i++)
            {
                int high;
                int low;

                // Convert to int while avoiding that the sign bits changes of the ints
                int val0 = bytes[i++] & 0xFF;
                // Each pass reads four bytes, three through i++ in the body and the fourth through
                // the loop header.
                int val1 = bytes[i++] & 0xFF;
                int val2 = bytes[i++] & 0xFF;
                int val3 = bytes[i] & 0xFF;

                if (hasDICOMByteOrder)
                {
                    // Little Endian
                    high = val1 << 8 | val0;
                    // Little-endian bytes 0x10, 0x00, 0x20, 0x00 give group 0x0010 and element
                    // 0x0020; each half is swapped on its own, not the whole 32-bit word.
                    low = val3 << 8 | val2;
                }
                else
                {
                    // Big-endian keeps the byte order within each half: 0x00, 0x10, 0x00, 0x20
                    // gives the same tag.
                    high = val0 << 8 | val1;
                    low = val2 << 8 | val3;
                }

                pw.Write("[");
                // Formatting is left to Tag.ToString, which receives group and element separately.
                pw.Write(Public.Base.Foundation.ToolKit.DataAccess.Tag.ToString((uint)high, (uint)low));
                pw.Write("]");
            }

            if (limit)
            {
                pw.Write(".....");
            }

            pw.WriteLine("");
        }

        /// <summary>
        /// Decodes raw 32-bit integers four bytes at a time, printing decimal and hex; the unsigned
        /// flag changes only the decimal form.
        /// </summary>
        private void PrintIntValues(byte[] bytes, int length, bool hasDICOMByteOrder, bool isUnsigned)
        {
            // Drops trailing bytes that do not make a full integer.
            length = (length / 4) * 4;

            bool limit = length > (arrayShowLimit * 4);
            if (limit)
            {
                length = (arrayShowLimit * 4);
            }

            for (int i = 0; i < length; i++)
            {
                int iValue;

                // Convert to int while avoiding that the sign bits changes of the ints
                int val0 = bytes[i++] & 0xFF;
                int val1 = bytes[i++] & 0xFF;
                int val2 = bytes[i++] & 0xFF;
                int val3 = bytes[i] & 0xFF;

                if (hasDICOMByteOrder)
                {
                    // Little Endian
                    iValue = (val3 << 24) + (val2 << 16) + (val1 << 8) + val0;
                }
                else
                {
                    // Big-endian assembly; with the little-endian form above, bytes 0xFF, 0xFF,
                    // 0xFF, 0xFF give -1 in either order because the shift into the top byte wraps
                    // into the sign bit.
                    iValue = (val0 << 24) + (val1 << 16) + (val2 << 8) + val3;
                }

                pw.Write("[");
                if (isUnsigned)
                {
                    // Widening to long with a 32-bit mask shows -1 as 4294967295.
                    pw.Write(iValue & 0xFFFFFFFFL);
                }
                else
                {
                    pw.Write(iValue);
                }
                pw.Write(" = ");
                // The int overload of ToHexString does not pad, and a negative value comes out in
                // two's complement, so -1 prints as 0xffffffff.
                pw.Write(ToHexString(iValue));
                pw.Write("]");
            }

            if (limit)
            {
                pw.Write(".....");
            }

            pw.WriteLine("");
        }

        /// <summary>
        /// Reassembles four bytes into the int bit pattern of a 32-bit float and prints the float,
        /// without hex.
        /// </summary>
        private void PrintFloatValues(byte[] bytes, int length, bool hasDICOMByteOrder)
        {
            // Ignores trailing bytes that do not form a complete float.
            length = (length / 4) * 4;

            bool limit = length > (arrayShowLimit * 4);
            if (limit)
            {
                length = (arrayShowLimit * 4);
            }

            for (int i = 0; i < length; i++)
            {
                int iValue;

                // Convert to int while avoiding that the sign bits changes of the ints
                int val0 = bytes[i++] & 0xFF;
                int val1 = bytes[i++] & 0xFF;
                int val2 = bytes[i++] & 0xFF;
                int val3 = bytes[i] & 0xFF;

                if (hasDICOMByteOrder)
                {
                    // Little Endian
                    iValue = (val3 << 24) + (val2 << 16) + (val1 << 8) + val0;
                }
                else
                {
                    iValue = (val0 << 24) + (val1 << 16) + (val2 << 8) + val3;
                }

                pw.Write("[");
                // Reinterprets the assembled bits as an IEEE float; the bits are not converted
                // numerically.
                pw.Write(BitsConverter.IntBitsToFloat(iValue));
                pw.Write("]");
            }

            if (limit)
            {
                pw.Write(".....");
            }

            pw.WriteLine("");
        }

        /// <summary>
        /// Reassembles eight bytes into the bit pattern of a 64-bit double, in the given byte
        /// order.
        /// </summary>
        private void PrintDoubleValues(byte[] bytes, int length, bool hasDICOMByteOrder)
        {
            // Ignores trailing bytes that do not form a complete double; the cap below counts
            // bytes, eight per value.
            length = (length / 8) * 8;

            bool limit = length > (arrayShowLimit * 8);
            if (limit)
            {
                length = (arrayShowLimit * 8);
            }

            for (int i = 0; i < length; i++)
            {
                long lValue;

                // Convert to long while avoiding that the sign bits changes of the ints
                long val0 = bytes[i++] & 0xff;
                long val1 = bytes[i++] & 0xff;
                long val2 = bytes[i++] & 0xff;
                long val3 = bytes[i++] & 0xff;
                long val4 = bytes[i++] & 0xff;
                long val5 = bytes[i++] & 0xff;
                long val6 = bytes[i++] & 0xff;
                long val7 = bytes[i] & 0xff;

                if (hasDICOMByteOrder)
                {
                    // Little Endian
                    lValue = (val7 << 56) + (val6 << 48) + (val5 << 40) + (val4 << 32)
                      + (val3 << 24) + (val2 << 16) + (val1 << 8) + val0;
                }
                else
                {
                    // Big-endian: the first byte becomes the most significant byte of the long.
                    lValue = (val0 << 56) + (val1 << 48) + (val2 << 40) + (val3 << 32)
                      + (val4 << 24) + (val5 << 16) + (val6 << 8) + val7;
                }

                pw.Write("[");
                // Reinterprets the 64 bits as a double, for example 0x3FF0000000000000 prints as
                // 1.
                pw.Write(BitsConverter.LongBitsToDouble(lValue));
                pw.Write("]");
            }

            if (limit)
            {
                pw.Write(".....");
            }

            pw.WriteLine("");
        }

        /// <summary>
        /// Prints raw bytes as hex, then repeats them as quoted text when every shown byte is
        /// printable.
        /// </summary>
        private void PrintByteValues(byte[] bytes, int length)
        {
            // Here the cap counts single bytes, so at most arrayShowLimit bytes are shown.
            bool limit = length > arrayShowLimit;
            if (limit)
            {
                length = arrayShowLimit;
            }

            for (int i = 0; i < length; i++)
            {
                pw.Write("[");
                // The masked value is an int, so the unpadded int overload is used: 5 prints as
                // 0x5, not 0x05.
                pw.Write(ToHexString(bytes[i] & 0xFF));
                pw.Write("]");
            }

            if (limit)
            {
                pw.Write(".....");
            }

            pw.WriteLine("");

            // Passing the capped length limits the text check and the quoted text to the bytes
            // shown in hex.
            PrintAsStringWhenPrintable(bytes, length);
        }

        #endregion

        #region DORLELIO Internal Printing

        /// <summary>
        /// Prints a decoded text value. A multi-valued value may also be an IByteArray, which is
        /// printed as decimal numbers rather than hex.
        /// </summary>
        private void PrintStringValues(IDataAttributeValue valueDataAttribute, bool isMultipleValue)
        {
            if (isMultipleValue)
            {
                // A multi-valued value that is neither IByteArray nor IStringArray fails the cast
                // below with an InvalidCastException.
                if (valueDataAttribute is IByteArray)
                {
                    // Byte[] -> print as integers
                    IByteArray byteItem = (IByteArray)valueDataAttribute;
                    int length = valueDataAttribute.NrOfElements;
                    if (length == 0)
                    {
                        // Empty string arrays print "null" here, while the numeric printers print
                        // "[]" for an empty array.
                        pw.WriteLine("null");
                        return;
                    }
                    for (int i = 0; i < length; i++)
                    {
                        pw.Write("[");
                        // Each byte prints as its decimal value, so bytes 65, 66 give [65][66]
                        // rather than text.
                        pw.Write((int)byteItem[i]);
                        pw.Write("]");
                    }
                }
                else
                {
                    // String[]
                    IStringArray stringItem = (IStringArray)valueDataAttribute;
                    int length = valueDataAttribute.NrOfElements;
                    if (length == 0)
                    {
                        pw.WriteLine("null");
                        return;
                    }

                    // No arrayShowLimit cap applies to strings; every element is printed.
                    for (int i = 0; i < length; i++)
                    {
                        pw.Write("[");
                        pw.Write(stringItem[i]);
                        pw.Write("]");
                    }
                }
            }
            else
            {
                // String
                IString stringItem = (IString)valueDataAttribute;
                pw.Write("[");
                // A single string is printed as it stands; a null Value produces "[]" because
                // TextWriter.Write writes nothing for a null string.
                pw.Write(stringItem.Value);
                pw.Write("]");
            }

            pw.WriteLine("");
        }

        /// <summary>
        /// Prints one ROID or an array of them; arrays are not capped by arrayShowLimit.
        /// </summary>
        private void PrintROIDValues(IDataAttributeValue valueDataAttribute, bool isMultipleValue)
        {
            if (isMultipleValue)
            {
                // ROID[]
                IDataROIDArray roidItem = (IDataROIDArray)valueDataAttribute;
                int length = valueDataAttribute.NrOfElements;
                if (length == 0)
                {
                    pw.WriteLine("null");
                    return;
                }

                for (int i = 0; i < length; i++)
                {
                    pw.Write("[");
                    // Each element goes through TextWriter.Write, so its text comes from the
                    // overload matching the element type.
                    pw.Write(roidItem[i]);
                    pw.Write("]");
                }
            }
            else
            {
                // ROID
                IDataROID roidItem = (IDataROID)valueDataAttribute;
                pw.Write("[");
                pw.Write(roidItem.Value);
                pw.Write("]");
            }

            pw.WriteLine("");
        }

        /// <summary>
        /// Prints decoded signed 16-bit values as decimal and padded hex, capped at arrayShowLimit
        /// elements.
        /// </summary>
        private void PrintShortValues(IDataAttributeValue valueDataAttribute, bool isMultipleValue)
        {
            if (isMultipleValue)
            {
                // short[]
                IInt16Array shortItem = (IInt16Array)valueDataAttribute;

                int length = valueDataAttribute.NrOfElements;
                if (length == 0)
                {
                    // An empty array prints "[]" and returns early, so GetElementsRange is never
                    // asked for the range 0 to -1.
                    pw.WriteLine("[]");
                    return;
                }

                // The limit counts elements here, not bytes as in the raw-byte printers.
                bool limit = length > arrayShowLimit;
                if (limit)
                {
                    length = arrayShowLimit;
                }

                // Fetches only indexes 0 through length - 1, so elements past the cap are never
                // copied out.
                short[] vals = shortItem.GetElementsRange(0, length - 1);

                for (int i = 0; i < length; i++)
                {
                    pw.Write("[");
                    pw.Write((int)vals[i]);
                    pw.Write(" = ");
                    // The short overload pads, so 10 prints as 0x000a.
                    pw.Write(ToHexString(vals[i]));
                    pw.Write("]");
                }

                if (limit)
                {
                    pw.Write(".....");
                }
            }
            else
            {
                // short
                pw.Write("[");
                IInt16 shortItem = (IInt16)valueDataAttribute;
                short v = shortItem.Value;
                pw.Write((int)v);
                pw.Write(" = ");
                pw.Write(ToHexString(v));
                pw.Write("]");
            }

            pw.WriteLine("");
        }

        /// <summary>
        /// Prints decoded unsigned 16-bit values; the layout matches the signed printer.
        /// </summary>
        private void PrintUnsignedShortValues(IDataAttributeValue valueDataAttribute, bool isMultipleValue)
        {
            if (isMultipleValue)
            {
                // short[]
                IUInt16Array shortItem = (IUInt16Array)valueDataAttribute;

                int length = valueDataAttribute.NrOfElements;
                if (length == 0)
                {
                    pw.WriteLine("[]");
                    return;
                }

                bool limit = length > arrayShowLimit;
                if (limit)
                {
                    length = arrayShowLimit;
                }

                ushort[] vals = shortItem.GetElementsRange(0, length - 1);

                for (int i = 0; i < length; i++)
                {
                    pw.Write("[");
                    // The mask widens ushort to int; the value is already non-negative, so 65535
                    // prints as 65535.
                    pw.Write(vals[i] & 0xFFFF);
                    pw.Write(" = ");
                    // A ushort converts implicitly to int, not short, so this uses the unpadded
                    // int overload: 10 prints as 0xa, unlike the signed printer's 0x000a.
                    pw.Write(ToHexString(vals[i]));
                    pw.Write("]");
                }

                if (limit)
                {
                    pw.Write(".....");
                }
            }
            else
            {
                // short
                pw.Write("[");
                IUInt16 shortItem = (IUInt16)valueDataAttribute;
                ushort v = shortItem.Value;
                pw.Write(v & 0xFFFF);
                pw.Write(" = ");
                pw.Write(ToHexString(v));
                pw.Write("]");
            }

            pw.WriteLine("");
        }

        /// <summary>
        /// Prints decoded tag values held as 32-bit unsigned integers, with the group in the upper
        /// half and the element in the lower half.
        /// </summary>
        private void PrintATValues(IDataAttributeValue valueDataAttribute, bool isMultipleValue)
        {
            if (isMultipleValue)
            {
                // Attribute Tag, 'Every' attribute tag value is encoded as a pair of 16-bit unsigned integers
                // IE (0010,0010) would be representened as: 0x00100010

                IUInt32Array atItem = (IUInt32Array)valueDataAttribute;

                // The array form uses the same empty check and element cap as the other numeric
                // printers.
                int length = valueDataAttribute.NrOfElements;
                if (length == 0)
                {
                    pw.WriteLine("[]");
                    return;
                }

                bool limit = length > arrayShowLimit;
                if (limit)
                {
                    length = arrayShowLimit;
                }

                uint[] vals = atItem.GetElementsRange(0, length - 1);

                for (int i = 0; i < length; i++)
                {
                    pw.Write("[");
                    // For 0x00100020 the shift yields group 0x0010 and the mask yields element
                    // 0x0020; both masks keep the halves within 16 bits.
                    pw.Write(Public.Base.Foundation.ToolKit.DataAccess.Tag.ToString((vals[i] >> 16) & 0xFFFF, vals[i] & 0xFFFF));
                    pw.Write("]");
                }

                if (limit)
                {
                    pw.Write(".....");
                }
            }
            else
            {
                // AT, 'Every' attribute tag value is encoded as a pair of 16-bit unsigned integers
                // IE (0010,0010) would be representened as: 0x00100010
                IUInt32 atItem = (IUInt32)valueDataAttribute;
                // A single tag is split the same way as the array elements.
                uint v = atItem.Value;
                pw.Write("[");
                pw.Write(Public.Base.Foundation.ToolKit.DataAccess.Tag.ToString((v >> 16) & 0xFFFF, v & 0xFFFF));
                pw.Write("]");
            }

            pw.WriteLine("");
        }

        /// <summary>
        /// Prints decoded signed 32-bit values as decimal and unpadded hex.
        /// </summary>
        private void PrintIntegerValues(IDataAttributeValue valueDataAttribute, bool isMultipleValue)
        {
            if (isMultipleValue)
            {
                // int[]
                IInt32Array intItem = (IInt32Array)valueDataAttribute;

                int length = valueDataAttribute.NrOfElements;
                if (length == 0)
                {
                    pw.WriteLine("[]");
                    return;
                }

                bool limit = length > arrayShowLimit;
                if (limit)
                {
                    length = arrayShowLimit;
                }

                // Only the shown range is fetched from the array.
                int[] vals = intItem.GetElementsRange(0, length - 1);

                for (int i = 0; i < length; i++)
                {
                    pw.Write("[");
                    pw.Write(vals[i]);
                    pw.Write(" = ");
                    // Negative values print their two's-complement hex, for example -2 prints as
                    // 0xfffffffe.
                    pw.Write(ToHexString(vals[i]));
                    pw.Write("]");
                }

                if (limit)
                {
                    pw.Write(".....");
                }
            }
            else
            {
                // int
                pw.Write("[");
                IInt32 intItem = (IInt32)valueDataAttribute;
                int v = intItem.Value;
                pw.Write(v);
                pw.Write(" = ");
                pw.Write(ToHexString(v));
                pw.Write("]");
            }

            pw.WriteLine("");
        }

        /// <summary>
        /// Prints decoded unsigned 32-bit values as decimal and hex.
        /// </summary>
        private void PrintUnsignedIntegerValues(IDataAttributeValue valueDataAttribute, bool isMultipleValue)
        {
            if (isMultipleValue)
            {
                // int[]
                IUInt32Array intItem = (IUInt32Array)valueDataAttribute;

                int length = valueDataAttribute.NrOfElements;
                if (length == 0)
                {
                    pw.WriteLine("[]");
                    return;
                }

                bool limit = length > arrayShowLimit;
                if (limit)
                {
                    length = arrayShowLimit;
                }

                uint[] vals = intItem.GetElementsRange(0, length - 1);

                for (int i = 0; i < length; i++)
                {
                    pw.Write("[");
                    // The mask converts to long, keeping the unsigned value: 0x80000000 prints as
                    // 2147483648.
                    pw.Write(vals[i] & 0xFFFFFFFFL);
                    pw.Write(" = ");
                    // The cast to int is needed to reach the int hex overload; the hex text stays
                    // 0x80000000 because negative ints print in two's complement.
                    pw.Write(ToHexString((int)vals[i]));
                    pw.Write("]");
                }

                if (limit)
                {
                    pw.Write(".....");
                }
            }
            else
            {
                // int
                pw.Write("[");
                IUInt32 intItem = (IUInt32)valueDataAttribute;
                // The unchecked cast may produce a negative int, and the mask below turns it back
                // into the unsigned value for the decimal output.
                int v = (int)intItem.Value;
                pw.Write(v & 0xFFFFFFFFL);
                pw.Write(" = ");
                pw.Write(ToHexString(v));
                pw.Write("]");
            }

            pw.WriteLine("");
        }

        /// <summary>
        /// Prints decoded 64-bit values in decimal only, without hex; the unsigned flag applies a
        /// mask before printing.
        /// </summary>
        private void PrintLongValues(IDataAttributeValue valueDataAttribute, bool isMultipleValue, bool isUnsigned)
        {
            if (isMultipleValue)
            {
                // longs[]
                IInt64Array longItem = (IInt64Array)valueDataAttribute;

                int length = valueDataAttribute.NrOfElements;
                if (length == 0)
                {
                    pw.WriteLine("[]");
                    return;
                }

                bool limit = length > arrayShowLimit;
                if (limit)
                {
                    length = arrayShowLimit;
                }

                // Only the first length elements, after capping, are fetched.
                long[] vals = longItem.GetElementsRange(0, length - 1);

                for (int i = 0; i < length; i++)
                {
                    pw.Write("[");
                    if (isUnsigned)
                    {
                        pw.Write(vals[i] & 0xFFFFFFFFL);
                    }
                    else
                    {
                        pw.Write(vals[i]);
                    }
                    pw.Write("]");
                }

                if (limit)
                {
                    pw.Write(".....");
                }
            }
            else
            {
                // long
                IInt64 longItem = (IInt64)valueDataAttribute;
                long v = longItem.Value;
                pw.Write("[");
                if (isUnsigned)
                {
                    pw.Write(v & 0xFFFFFFFFL);
                }
                else
                {
                    pw.Write(v);
                }
                pw.Write("]");
            }

            pw.WriteLine("");
        }


        /// <summary>
        /// Prints decoded 32-bit floats through TextWriter's float formatting, with no hex form.
        /// </summary>
        private void PrintFloatValues(IDataAttributeValue valueDataAttribute, bool isMultipleValue)
        {
            if (isMultipleValue)
            {
                // Floats
                ISingleArray floatItem = (ISingleArray)valueDataAttribute;

                int length = valueDataAttribute.NrOfElements;
                if (length == 0)
                {
                    pw.WriteLine("[]");
                    return;
                }

                bool limit = length > arrayShowLimit;
                if (limit)
                {
                    length = arrayShowLimit;
                }

                // Fetches only the shown range.
                float[] vals = floatItem.GetElementsRange(0, length - 1);

                for (int i = 0; i < length; i++)
                {
                    pw.Write("[");
                    pw.Write(vals[i]);
                    pw.Write("]");
                }

                if (limit)
                {
                    pw.Write(".....");
                }
            }
            else
            {
                // Floats
                ISingle floatItem = (ISingle)valueDataAttribute;
                float v = floatItem.Value;
                pw.Write("[");
                pw.Write(v);
                pw.Write("]");
            }

            pw.WriteLine("");
        }

        /// <summary>
        /// Prints decoded 64-bit doubles the same way as the float printer.
        /// </summary>
        private void PrintDoubleValues(IDataAttributeValue valueDataAttribute, bool isMultipleValue)
        {
            if (isMultipleValue)
            {
                // Doubles
                IDoubleArray doubleItem = (IDoubleArray)valueDataAttribute;

                int length = valueDataAttribute.NrOfElements;
                if (length == 0)
                {
                    pw.WriteLine("[]");
                    return;
                }

                bool limit = length > arrayShowLimit;
                if (limit)
                {
                    length = arrayShowLimit;
                }

                // Fetches only the shown range.
                double[] vals = doubleItem.GetElementsRange(0, length - 1);

                for (int i = 0; i < length; i++)
                {
                    pw.Write("[");
                    pw.Write(vals[i]);
                    pw.Write("]");
                }

                if (limit)
                {
                    pw.Write(".....");
                }
            }
            else
            {
                // Doubles
                IDouble doubleItem = (IDouble)valueDataAttribute;
                double v = doubleItem.Value;
                pw.Write("[");
                pw.Write(v);
                pw.Write("]");
            }

            pw.WriteLine("");
        }

        /// <summary>
        /// Prints decoded byte data as hex followed by an optional text rendering; the Dorlelio
        /// UNKNOWN representation also comes here, so its value must be an IByteArray.
        /// </summary>
        private void PrintByteValues(IDataAttributeValue valueDataAttribute)
        {
            IByteArray bytes = (IByteArray)valueDataAttribute;

            int length = valueDataAttribute.NrOfElements;
            if (length == 0)
            {
                pw.WriteLine("[]");
                return;
            }

            // Caps single bytes at arrayShowLimit.
            bool limit = length > arrayShowLimit;
            if (limit)
            {
                length = arrayShowLimit;
            }

            // Copies only the bytes that will be shown, not the whole value.
            byte[] vals = bytes.GetElementsRange(0, length - 1); // costly

            for (int i = 0; i < length; i++)
            {
                pw.Write("[");
                // As in the raw byte printer, the masked int selects the unpadded int overload:
                // 0x5, not 0x05.
                pw.Write(ToHexString(vals[i] & 0xFF));
                pw.Write("]");
            }

            if (limit)
            {
                pw.Write(".....");
            }

            pw.WriteLine("");

            // vals already holds only the shown bytes, so the text rendering covers the same bytes
            // as the hex.
            PrintAsStringWhenPrintable(vals, length);
        }

        /// <summary>
        /// Prints sequence items by recursing into PrintDataObject, which also sorts each item's
        /// attributes and flushes the writer after each item.
        /// </summary>
        private void PrintSQValues(Object valueDataAttribute, bool isMultipleValue)
        {
            if (isMultipleValue)
            {
                IDataObjectArray valueArray = (IDataObjectArray)valueDataAttribute;

                int valueArrayLength = valueArray.NrOfElements;
                if (valueArrayLength == 0)
                {
                    pw.WriteLine("[]");
                    return;
                }

                // Fetches every item; sequences are not capped by arrayShowLimit.
                IDataObject[] values = valueArray.GetElementsRange(0, valueArrayLength - 1);

                pw.WriteLine(string.Empty);

                IDataObject dobj;
                for (int i = 0; i < valueArrayLength; i++)
                {
                    dobj = values[i];

                    pw.WriteLine(string.Empty);
                    // Items are numbered from 1, so the first of three prints "BEGIN SEQUENCE
                    // Object 1 of 3".
                    pw.Write("BEGIN SEQUENCE Object " + (i + 1) + " of " + valueArrayLength);

                    if (dobj is IDICOMDataObject)
                    {
                        // Only DICOM-backed items know their position in the encoded stream; other
                        // items end the line without an offset.
                        pw.WriteLine(" with stream offset " + ((IDICOMDataObject)dobj).OffsetInStream);
                    }
                    else
                    {
                        pw.WriteLine(string.Empty);
                    }

                    pw.WriteLine(string.Empty);

                    // Recursion depth equals the nesting depth of sequences, because each nested
                    // item can hold further sequence attributes.
                    PrintDataObject(values[i]);

                    pw.WriteLine(string.Empty);
                    pw.WriteLine("END SEQUENCE Object" + (i + 1) + " of " + valueArrayLength);

                    pw.WriteLine(string.Empty);
                }
            }
            else
            {
                IDataObject dobj = (IDataObject)valueDataAttribute;
                pw.WriteLine(string.Empty);
                // A single item is framed with start and end markers instead of numbered BEGIN and
                // END lines.
                pw.Write("start- single-SQ-object");

                if (dobj is IDICOMDataObject)
                {
                    pw.WriteLine(" with stream offset " + ((IDICOMDataObject)dobj).OffsetInStream);
                }
                else
                {
                    pw.WriteLine(string.Empty);
                }

                PrintDataObject(dobj);
                pw.WriteLine("end- single-SQ-object");
                pw.WriteLine(string.Empty);
            }
        }

        /// <summary>
        /// Prints the total size, then up to arrayShowLimit leading bytes when the bulk data allows
        /// random access.
        /// </summary>
        private void PrintBulk(Object valueDataAttribute)
        {
            // The cast requires the value to implement IBulkData; the size is written before the
            // random-access check.
            pw.Write("[" + ((IBulkData)valueDataAttribute).Size + "] ");

            if (valueDataAttribute is IBulkDataRandomAccess)
            {
                // Print the first bytes only
                int showSize = arrayShowLimit;
                byte[] buf = new byte[showSize];
                // Requests up to showSize bytes from offset 0 into buf; the returned count drives
                // the loop, so data shorter than the limit prints only the bytes that exist.
                long len = ((IBulkDataRandomAccess)valueDataAttribute).GetBulkSegment(0, showSize, ref buf, 0);
                for (int i = 0; i < len; i++)
                {
                    // The cast to byte selects the padded byte overload, so bulk bytes print as
                    // 0x05, unlike the unpadded hex in the byte-array printers.
                    pw.Write(ToHexString((byte)(buf[i] & 0xFF)));
                    pw.Write(" ");
                }
                // The random-access branch always ends with ".....", whatever the size.
                pw.WriteLine(" .....");
            }
            else
            {
                // Without random access no content is read, only the size.
                pw.WriteLine("(bulkdata bytes not random accessible)");
            }
        }

        #endregion

        /// <summary>
        /// Writes the first maxShow bytes as quoted text when all of them are printable characters
        /// or tab, line feed or carriage return; otherwise writes nothing.
        /// </summary>
        private void PrintAsStringWhenPrintable(byte[] bytes, int maxShow)
        {
            // Only the first maxShow bytes are checked and shown, so a non-printable byte after
            // that point does not suppress the text.
            int bytesLength = bytes.Length;
            if (bytesLength > maxShow)
            {
                bytesLength = maxShow;
            }

            // check all bytes are printable
            // - http://www.unicode.org/cldr/utility/list-unicodeset.jsp?a=[:Cntrl:]&esc=on
            bool printable = true;
            // The loop stops at the first byte that fails the check.
            for (int i = 0; i < bytesLength && printable != false; i++)
            {
                int value = bytes[i] & 255;

                switch (value)
                {
                    // Line feed and carriage return skip the range check; tab is let through by
                    // the test further down.
                    case 0x000A:
                        continue;
                    case 0x000D:
                        continue;
                }
                
                // Every byte other than these three control characters must lie in 32..126, the
                // printable ASCII range.
                if (value != 0x0009)
                {
                    // [ ! " # $ % & ' ( ) * + , - . / 0-9 : ; < = > ? @ A-Z [ \ ] ^ _ ` a-z { | } ~ ]
                    if (value < 32 || value > 126)
                    {
                        printable = false;
                    }
                }
            }

            if (printable)
            {
                // The fixed run of spaces indents the quoted text under the hex output.
                pw.Write("                 \"" + StringResourcesReducer.CreateNewString(bytes, 0, bytesLength) + "\"");
                // ".....” is added only when the source array is longer than what was shown.
                if (maxShow < bytes.Length)
                {
                    pw.Write(" .....");
                }

                // Ends the line only when text was printed; a non-printable value adds no output
                // at all.
                pw.WriteLine();
            }
        }

        /// <summary>
        /// Chooses a raw-byte decoder by DICOM value representation; the byte-order flag is true
        /// for little-endian transfer syntaxes.
        /// </summary>
        private void PrintDICOMValue(byte[] bytes, int valueRepresentation, bool hasDICOMByteOrder)
        {
            // Handling null and empty here protects the decoders, which index the array without
            // checking it.
            if (bytes == null || bytes.Length == 0)
            {
                pw.WriteLine("null");
                return;
            }

            int length = bytes.Length;

            // Text representations are printed as a string, numeric ones decoded by size and sign,
            // and everything else, including unknown codes, as hex bytes.
            switch (valueRepresentation)
            {
                // StringValues
                case TypeCode.VR_Code.AE:     // fall through
                case TypeCode.VR_Code.AS:     // fall through
                case TypeCode.VR_Code.CS:     // fall through
                case TypeCode.VR_Code.DA:     // fall through
                case TypeCode.VR_Code.DS:     // fall through
                case TypeCode.VR_Code.DT:     // fall through
                case TypeCode.VR_Code.IS:     // fall through
                case TypeCode.VR_Code.LO:     // fall through
                case TypeCode.VR_Code.LT:     // fall through
                case TypeCode.VR_Code.PN:     // fall through
                case TypeCode.VR_Code.SH:     // fall through
                case TypeCode.VR_Code.ST:     // fall through
                case TypeCode.VR_Code.TM:     // fall through
                case TypeCode.VR_Code.UI:     // fall through
                case TypeCode.VR_Code.UT:
                    PrintStringValues(bytes, length);
                    break;

                // short
                case (int)TypeCode.VR_Code.SS:
                    PrintShortValues(bytes, length, hasDICOMByteOrder, false);
                    break;

                // unsigned short
                case TypeCode.VR_Code.US:
                // OW values are shown as unsigned 16-bit words, in the same format as US.
                case (int)TypeCode.VR_Code.OW:
                    PrintShortValues(bytes, length, hasDICOMByteOrder, true);
                    break;

                // Attribute Tag, 'Every' attribute tag value is encoded as a pair of 16-bit unsigned integers
                // IE (0010,0010) would be representened as: 0x00100010
                case TypeCode.VR_Code.AT:
                    // AT bytes are split into group and element halves rather than read as one
                    // 32-bit integer.
                    PrintATValues(bytes, length, hasDICOMByteOrder);
                    break;

                // integers
                case TypeCode.VR_Code.SL:
                    PrintIntValues(bytes, length, hasDICOMByteOrder, false);
                    break;
                case TypeCode.VR_Code.UL:
                    PrintIntValues(bytes, length, hasDICOMByteOrder, true);
                    break;

                // floats
                case TypeCode.VR_Code.FL:
                // OF values are decoded as 32-bit floats, like FL.
                case TypeCode.VR_Code.OF:
                    PrintFloatValues(bytes, length, hasDICOMByteOrder);
                    break;
                case TypeCode.VR_Code.FD:
                    PrintDoubleValues(bytes, length, hasDICOMByteOrder);
                    break;

                // bytes, show as hex.
                case TypeCode.VR_Code.OB:
                case TypeCode.VR_Code.UN:
                // Any code not listed, such as SQ, falls back to hex bytes.
                default:
                    PrintByteValues(bytes, length);
                    break;
            }
        }

        /// <summary>
        /// Prints a decoded value selected by its Dorlelio representation; the DICOM representation
        /// is consulted only to show 32-bit integers as attribute tags when the DICOM type is AT.
        /// </summary>
        virtual public void PrintDataAttributeValue(IDataAttributeValue valueDataAttribute,
                                                    int dorlelioRepresentation,
                                                    int dicomRepresentation)
        {
            // Can be called on its own, so it ensures a writer before writing.
            EnsureWriter();

            if (valueDataAttribute == null)
            {
                // A null value prints "null" and nothing else.
                pw.WriteLine("null");
                return;
            }

            // Each case casts the value to the interface its printer expects, so a value that does
            // not match its representation throws InvalidCastException.
            switch (dorlelioRepresentation)
            {
                case (int)DorlelioVR.Type.UNKNOWN:
                case (int)DorlelioVR.Type.OB:
                    PrintByteValues(valueDataAttribute);
                    break;
                case (int)DorlelioVR.Type.SS:
                    PrintShortValues(valueDataAttribute, false);
                    break;
                case (int)DorlelioVR.Type.SS_ARRAY:
                    PrintShortValues(valueDataAttribute, true);
                    break;
                case (int)DorlelioVR.Type.US:
                    PrintUnsignedShortValues(valueDataAttribute, false);
                    break;
                case (int)DorlelioVR.Type.US_ARRAY:
                    PrintUnsignedShortValues(valueDataAttribute, true);
                    break;
                case (int)DorlelioVR.Type.SL:
                    // SL and UL data with an AT DICOM type holds tags packed into 32 bits, so it
                    // is printed as group and element.
                    if (dicomRepresentation == TypeCode.VR_Code.AT)
                    {
                        PrintATValues(valueDataAttribute, false);
                    }
                    else
                    {
                        PrintIntegerValues(valueDataAttribute, false);
                    }

                    break;
                case (int)DorlelioVR.Type.SL_ARRAY:
                    if (dicomRepresentation == TypeCode.VR_Code.AT)
                    {
                        PrintATValues(valueDataAttribute, true);
                    }
                    else
                    {
                        PrintIntegerValues(valueDataAttribute, true);
                    }

                    break;

                case (int)DorlelioVR.Type.UL:
                    if (dicomRepresentation == TypeCode.VR_Code.AT)
                    {
                        PrintATValues(valueDataAttribute, false);
                    }
                    else
                    {
                        PrintUnsignedIntegerValues(valueDataAttribute, false);
                    }

                    break;

                case (int)DorlelioVR.Type.UL_ARRAY:
                    if (dicomRepresentation == TypeCode.VR_Code.AT)
                    {
                        PrintATValues(valueDataAttribute, true);
                    }
                    else
                    {
                        PrintUnsignedIntegerValues(valueDataAttribute, true);
                    }

                    break;

                // SV values are printed as signed 64-bit numbers.
                case (int)DorlelioVR.Type.SV:
                    PrintLongValues(valueDataAttribute, false, false);
                    break;
                case (int)DorlelioVR.Type.SV_ARRAY:
                    PrintLongValues(valueDataAttribute, true, false);
                    break;
                case (int)DorlelioVR.Type.FL:
                    PrintFloatValues(valueDataAttribute, false);
                    break;
                case (int)DorlelioVR.Type.FL_ARRAY:
                    PrintFloatValues(valueDataAttribute, true);
                    break;
                case (int)DorlelioVR.Type.FD:
                    PrintDoubleValues(valueDataAttribute, false);
                    break;
                case (int)DorlelioVR.Type.FD_ARRAY:
                    PrintDoubleValues(valueDataAttribute, true);
                    break;

                case (int)DorlelioVR.Type.CS:
                    PrintStringValues(valueDataAttribute, false);
                    break;
                case (int)DorlelioVR.Type.CS_ARRAY:
                    PrintStringValues(valueDataAttribute, true);
                    break;
                case (int)DorlelioVR.Type.SQ:
                    PrintSQValues(valueDataAttribute, false);
                    break;
                case (int)DorlelioVR.Type.SQ_ARRAY:
                    PrintSQValues(valueDataAttribute, true);
                    break;
                // Bulk values are written as size plus leading bytes, not through the
                // representation-specific value printers.
                case (int)DorlelioVR.Type.BULK:
                    PrintBulk(valueDataAttribute);
                    break;

                case (int)DorlelioVR.Type.ROID:
                    PrintROIDValues(valueDataAttribute, false);
                    break;
                case (int)DorlelioVR.Type.ROID_ARRAY:
                    PrintROIDValues(valueDataAttribute, true);
                    break;

                default:
                    // Unknown representations are reported by number instead of throwing.
                    pw.WriteLine("**unknown** dorlelioRepresentation " + dorlelioRepresentation);
                    break;
            }
        }
        #endregion

        #region private - helpers to print hex numbers
        private string ToHexString(int anInt)
        {
            string returnVal;

            // No padding and lowercase digits: 10 gives 0xa, 4660 gives 0x1234, -1 gives
            // 0xffffffff.
            returnVal = "0x" + Convert.ToString(anInt, 16);

            return returnVal;
        }

        private string ToHexString(short aShort)
        {
            string returnVal;

            // Masking drops sign extension so negative shorts print as four hex digits: -1 gives
            // 0xffff.
            int anInt = aShort & 0xFFFF;

            // Pads to four digits: 0xa becomes 0x000a, 0xab becomes 0x00ab, 0xabc becomes 0x0abc.
            if (anInt < 0x10)
            {
                returnVal = "0x000";
            }
            else if (anInt < 0x100)
            {
                returnVal = "0x00";
            }
            else if (anInt < 0x1000)
            {
                returnVal = "0x0";
            }
            else
            {
                returnVal = "0x";
            }

            returnVal = returnVal + Convert.ToString(anInt, 16);

            return returnVal;
        }

        private string ToHexString(byte aByte)
        {
            string returnVal;

            int anInt = aByte & 0xFF;

            // Pads to two digits: 5 becomes 0x05, 0xab stays 0xab.
            if (anInt < 0x10)
            {
                returnVal = "0x0";
            }
            else
            {
                returnVal = "0x";
            }

            returnVal = returnVal + Convert.ToString(anInt, 16);

            return returnVal;
        }
        #endregion

        #region private - print DICOMObject methods

        /// <summary>
        /// Builds a one-line header such as "Data Object (Type 'Image', Roid 'R1')" for a
        /// persistent object, or "Data Object (null-type)" for a non-persistent object without a
        /// type.
        /// </summary>
        private string DescribeDataObject(IDataObject dataObject)
        {
            string type = dataObject.Type;
            string roid = null;

            // Print Data objects
            StringBuilder description = new StringBuilder("Data Object");
            if (type != null)
            {
                description.Append(" (Type '" + type + "'");
            }
            else
            {
                description.Append(" (null-type");
            }

            // Only persistent objects contribute a ROID; for them a null ROID is shown as
            // "null-Roid" rather than omitted.
            if (dataObject is IPersistentDataObject)
            {
                roid = ((IPersistentDataObject)(dataObject)).ROID;
                if (roid != null)
                {
                    description.Append(", Roid '" + roid + "')");
                }
                else
                {
                    description.Append(", null-Roid)");
                }
            }
            else
            {
                description.Append(")");
            }

            return description.ToString();
        }

        /// <summary>
        /// Print a DORLELIO attribute definition.
        /// </summary>
        virtual public void PrintDataAttributeDefinition(IDataAttributeDefinition definition)
        {
            // Prints one line of the form "name tag dicomVR dorlelioVR [min,max]".
            EnsureWriter();

            string name = definition.Name;
            uint tag = definition.Tag;

            // Keeps -1 when reading the representation throws; only the string is then replaced by
            // the exception text.
            int dr = -1;
            string drString = null;
            try
            {
                dr = definition.DICOMRepresentation;
                drString = Public.Base.Foundation.ToolKit.DataAccess.VRStringUtil.DicomVrDefinitionString(dr);
            }
            catch (Public.Exceptions.FailException e)
            {
                // A failure shows the exception text in double brackets on the line instead of
                // stopping the printout; only FailException is caught.
                drString = "[[" + e + "]]";
            }

            int pr = -1;
            string prString = null;
            try
            {
                pr = definition.Representation;
                prString = Public.Base.Foundation.ToolKit.DataAccess.VRStringUtil.DorlelioVrDefinitionString(pr);
            }
            catch (Public.Exceptions.FailException e)
            {
                prString = "[[" + e + "]]";
            }

            // Prints "name tag dicomVR dorlelioVR [min,max]" on one line.
            int minMultiplicity = definition.MinMultiplicity;
            int maxMultiplicity = definition.MaxMultiplicity;

            // The trailing space after the multiplicity bracket is part of the printed line.
            pw.WriteLine(name + " " + Public.Base.Foundation.ToolKit.DataAccess.Tag.ToString(tag) + " " + drString + " " + prString 
                         + " [" + minMultiplicity + "," + maxMultiplicity + "] ");
        }

        /// <summary>
        /// Print a DORLELIO attribute.
        /// </summary>
        virtual public void PrintDataAttribute(IDataAttribute dataAttribute)
        {
            // Prints an attribute as an optional definition line, a header with tag,
            // representations and element count, then the raw DICOM value for stream-backed
            // attributes, then the decoded value.
            EnsureWriter();

            uint tag = dataAttribute.Tag;

            int dr = -1;
            string drString = null;
            try
            {
                dr = dataAttribute.DICOMRepresentation;
                // This attribute printer uses DicomVrString and DorlelioVrString, while the
                // definition printer uses the DefinitionString variants of both.
                drString = Public.Base.Foundation.ToolKit.DataAccess.VRStringUtil.DicomVrString(dr);
            }
            catch (Public.Exceptions.FailException e)
            {
                drString = "[[" + e + "]]";
            }

            int pr = -1;
            string prString = null;
            try
            {
                // pr and dr are reused later to choose the value printers, so a failure here
                // leaves -1 and sends the value to the unknown-representation branch.
                pr = dataAttribute.DORLELIORepresentation;
                prString = Public.Base.Foundation.ToolKit.DataAccess.VRStringUtil.DorlelioVrString(pr);
            }
            catch (Public.Exceptions.FailException e)
            {
                prString = "[[" + e + "]]";
            }

            // These two work only for stream attributes
            IDICOMDataAttribute dicomAttr = dataAttribute as IDICOMDataAttribute;
            IDataAttributeDefinition attributeDefinition = null;
            // Only package attributes carry a definition; when one exists the header below is
            // indented by four spaces to sit under the definition line.
            if (dataAttribute is IPkgDataAttribute)
            {
                attributeDefinition = ((IPkgDataAttribute)dataAttribute).AttributeDefinition;
            }

            if (attributeDefinition != null)
            {
                PrintDataAttributeDefinition(attributeDefinition);
            }

            string problem = null;
            int length = -1;
            byte[] dicomValue = null;
            int offset = 0;
            bool hasDICOMByteOrder = false;

            if (dicomAttr != null)
            {
                // Any IDICOMDataAttribute here must also implement IConfigDICOMTransferSyntax,
                // otherwise the cast throws.
                IDICOMTransferSyntax ts = ((IConfigDICOMTransferSyntax)dicomAttr).TransferSyntax;
                // Without a transfer syntax no bytes are read: the length shows 0, the offset 0,
                // and the value shows "(not available)".
                if (ts == null)
                {
                    length = 0;
                    dicomValue = null;
                    offset = 0;
                    hasDICOMByteOrder = true;
                }
                else
                {
                    try
                    {
                        // Bulk attributes and bulky sequences report a length without loading
                        // value bytes, so large pixel data is not read just to be printed.
                        if (!dicomAttr.IsBulkDataAttribute && !dicomAttr.IsBulkySequence)
                        {
                            // For PixelData Values we do not require actual storedData
                            if (dr != TypeCode.VR_Code.SQ || dicomAttr.HasEncodedValue())
                            {
                                // SQ attributes without an encoded value skip this branch, leaving
                                // length -1, which prints as "(not available)".
                                dicomValue = dicomAttr.DICOMValue; // value bytes
                                length = dicomAttr.DICOMLength; // uses value bytes
                            }
                        }
                        else
                        {
                            length = dicomAttr.DICOMLength; // does not use value bytes
                        }
                    }
                    catch (Exception e)
                    {
                        // Only the exception type is kept; the offset and byte order below are
                        // still read after a failure.
                        problem = "Error while printing the attribute, Caught exception: " + e.GetType().FullName;
                    }

                    offset = dicomAttr.OffsetInStream;
                    // The flag means little-endian, so it is the inverse of UseBigEndian.
                    hasDICOMByteOrder = !ts.UseBigEndian;
                }
            }

            int numberOfElements;

            try
            {
                numberOfElements = dataAttribute.NrOfElements;
            }
            catch (Exception)
            {
                // -999 is printed in place of the element count when NrOfElements throws.
                numberOfElements = -999;
            }

            pw.Write((attributeDefinition == null) ? "" : "    ");
            pw.Write(Public.Base.Foundation.ToolKit.DataAccess.Tag.ToString(tag) + " " + drString + " " + prString + " [" + numberOfElements + "]");

            if (dicomAttr != null)
            {
                // -1 means no length was obtained, either because of an error or because an SQ had
                // no encoded value.
                if (length == -1)
                {
                    pw.Write(" Length: (not available)");
                }
                else
                {
                    pw.Write(" Length: " + length);
                }

                pw.WriteLine(" Offset: " + offset);
            }
            else
            {
                pw.WriteLine("");
            }

            if (dicomAttr != null)
            {
                // A missing value prints the caught problem when there was one, else "(not
                // available)".
                if (dicomValue == null)
                {
                    if (problem == null)
                    {
                        pw.WriteLine("    DICOMValue : (not available)");
                    }
                    else
                    {
                        pw.WriteLine("    DICOMValue   ####PROBLEM: " + problem);
                    }
                }
                else
                {
                    pw.Write("    DICOMValue : ");
                    PrintDICOMValue(dicomValue, dr, hasDICOMByteOrder);
                }
            }

            // Try to print the value
            IDataAttributeValue dorlelioValue = null;

            // Cleared so an error from reading the raw bytes is not reported again for the decoded
            // value.
            problem = null;
            try
            {
                dorlelioValue = dataAttribute.Value;
            }
            catch (Exception e)
            {
                problem = "Error in retriving the attribute value, Caught exception: " + e.GetType().FullName;
            }

            if (dorlelioValue == null)
            {
                if (problem == null)
                {
                    pw.WriteLine("    Value      : (not available)");
                }
                else
                {
                    pw.WriteLine("    Value   ####PROBLEM: " + problem);
                }
            }
            else
            {
                pw.Write("    Value      : ");
                // pr chooses the printer, and dr is passed only so 32-bit values can be shown as
                // tags.
                PrintDataAttributeValue(dorlelioValue, pr, dr);

                if (pr == (int)DorlelioVR.Type.BULK)
                {
                    pw.Write("    ");
                    // For bulk values a further line lists the bulk-data interfaces the value
                    // implements.
                    pw.Write(BulkDataUtil.WhatInterfaces((IBulkData)dorlelioValue));
                }
            }
        }

        /// <summary>
        /// Print a DORLELIO data object.
        /// </summary>
        virtual public void PrintDataObject(IDataObject dataObject)
        {
            // Prints a header with the attribute count, then every attribute in sorted order, and
            // flushes the writer at the end.
            EnsureWriter();

            IList attributes = dataObject.Attributes;
            // A null attribute list still produces a header line and a flush.
            if (attributes == null)
            {
                pw.WriteLine(DescribeDataObject(dataObject) + " has no attributes.");
                Flush();
                return;
            }

            // A list that is not an IOrderedCollection is copied into one before sorting; an
            // ordered list is sorted as it stands, so the object's own list is reordered.
            if ((attributes is IOrderedCollection) == false)
            {
                // Attributes is a LookupCollection.
                OrderedCollection orderedAttributes = new OrderedCollection();
                orderedAttributes.AddAll((ICollection)attributes);
                attributes = orderedAttributes;
            }

            ((IOrderedCollection)attributes).QuickSort(new CompareSortDataAttribute()); // sort the DataObject.

            // The count is taken after the copy, so it matches the list being printed.
            int attributesCount = attributes.Count;
            pw.WriteLine(DescribeDataObject(dataObject) + " has " + attributesCount + " attributes");

            for (int i = 0; i < attributesCount; i++)
            {
                // Each element must be an IDataAttribute, otherwise the cast throws.
                PrintDataAttribute((IDataAttribute)attributes[i]);
            }

            // Flushing pushes the writer's buffer into the stream, which the static helpers rely
            // on before reading a MemoryStream.
            Flush();
        }

        /// <summary>
        /// Print a System.Collections.ArrayList.
        /// Typically created with with DICOMObjectReaderUtility.ReadDataObjectToDataAttributeList().
        /// </summary>
        /// <param name="dataObject"> the ArrayList that represents the dataobject. It should contain IDataAttributes </param>
        virtual public void PrintDataObject(ArrayList dataObject)
        {
            // Unlike the IDataObject overload, this one prints attributes in list order without
            // sorting.
            EnsureWriter();

            // Null and empty lists give the same message and return after flushing.
            if (dataObject == null || dataObject.Count <= 0)
            {
                pw.WriteLine("DICOMObject has no attributes.");
                Flush();
                return;
            }

            int attributesCount = dataObject.Count;
            pw.WriteLine("DICOMObject has " + attributesCount + " attributes.");

            for (int i = 0; i < attributesCount; i++)
            {
                // Each element must be an IDataAttribute.
                PrintDataAttribute((IDataAttribute)dataObject[i]);
            }

            Flush();
        }

        /// <summary>
        /// Flush the TextWriter, if any.
        /// </summary>
        virtual public void Flush()
        {
            // Safe to call before any writer exists; it then does nothing.
            if (pw != null)
            {
                pw.Flush();
            }
        }

        /// <summary>
        /// Prints a DataObject to a Stream.
        /// </summary>
        /// <param name="stream"> the output </param>
        /// <param name="dataObject"> the dataobject </param>
        public static void PrintDataObjectToStream(Stream stream, IDataObject dataObject)
        {
            // The stream is neither closed nor disposed here; the caller keeps ownership, and
            // PrintDataObject's flush makes the text visible in it.
            DICOMObjectPrintWriter dow = new DICOMObjectPrintWriter(stream);
            dow.PrintDataObject(dataObject);
        }

        /// <summary>
        /// Prints a DICOMObject stored as ArrayList to a Stream.
        /// Used by DICOMObjectReaderUtility.ReadDataObjectToArrayList()
        /// </summary>
        /// <param name="stream"> the stream to use </param>
        /// <param name="dataObject"> the dataobject </param>
        public static void PrintDataObjectToStream(Stream stream, ArrayList dataObject)
        {
            // Same as the IDataObject helper, but keeps the list order.
            DICOMObjectPrintWriter dow = new DICOMObjectPrintWriter(stream);
            dow.PrintDataObject(dataObject);
        }

        /// <summary>
        /// Prints a DataObject to a String.
        /// </summary>
        /// <param name="dataObject"> the dataobject </param>
        public static string PrintDataObjectToString(IDataObject dataObject)
        {
            // No stream is given, so EnsureWriter inside PrintDataObject creates an in-memory
            // buffer.
            DICOMObjectPrintWriter dow = new DICOMObjectPrintWriter();
            dow.PrintDataObject(dataObject);
            // ToString rewinds the buffer and reads all of it, which works because PrintDataObject
            // has already flushed.
            return dow.ToString();
        }

        /// <summary>
        /// Prints a DataObject to a byte array.
        /// </summary>
        /// <param name="dataObject"> the dataobject </param>
        public static byte[] PrintDataObjectToByteArray(IDataObject dataObject)
        {
            // The caller-visible MemoryStream lets the bytes be taken directly after printing.
            MemoryStream ms = new MemoryStream();
            DICOMObjectPrintWriter dow = new DICOMObjectPrintWriter(ms);
            dow.PrintDataObject(dataObject);
            // Valid only because PrintDataObject flushes; without that, text left in the writer's
            // buffer would be missing from the array.
            return ms.ToArray();
        }
        #endregion
    }
}

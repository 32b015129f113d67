/*
 * Serves one DICOM association on a background thread. The constructor binds a loopback port and
 * starts Serve, which answers the A-ASSOCIATE-RQ and then reads P-DATA-TF PDUs. Serve gathers the
 * command fragments of each request, records its command field in Requests and, when a status was
 * given, sends one response PDU per request. A release request is answered and ends the thread; so
 * do any other PDU type, a closed connection or the listener stopped by Dispose. The helpers write
 * PDU and item lengths big-endian and command elements little-endian.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// A scripted DICOM peer on 127.0.0.1 for one association (PS3.8 PDUs, PS3.7 commands in implicit VR little endian):
    /// it accepts every proposed presentation context with implicit VR little endian and answers each request with the
    /// status given, or (status null) never answers a request. It keeps the command fields it received.
    /// </summary>
    internal sealed class ScriptedPeer : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Null means requests are recorded but never answered.
        /// </summary>
        private readonly ushort? status;
        private readonly Thread thread;
        /// <summary>
        /// Filled by the serving thread; readers lock it as Serve does.
        /// </summary>
        public readonly List<ushort> Requests = new List<ushort>();
        /// <summary>
        /// Known once the constructor has bound port 0, before any client can connect.
        /// </summary>
        public readonly int Port;

        public ScriptedPeer(ushort? status)
        {
            this.status = status;
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Marked as background so a thread still blocked in Accept or Read does not keep the
            // test process alive.
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public void Dispose()
        {
            listener.Stop();
        }

        private void Serve()
        {
            try
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    byte type;
                    // The first PDU is taken as the A-ASSOCIATE-RQ without checking its type.
                    byte[] body = ReadPdu(stream, out type);
                    WritePdu(stream, 0x02, AssociateAccept(body));
                    // Collects command fragments across PDVs and PDUs until one of them is marked
                    // last.
                    var command = new MemoryStream();
                    while (true)
                    {
                        body = ReadPdu(stream, out type);
                        // An A-RELEASE-RQ (0x05) is answered with an A-RELEASE-RP (0x06), whose
                        // body is four reserved bytes.
                        if (type == 0x05) { WritePdu(stream, 0x06, new byte[4]); return; }
                        // Any PDU other than P-DATA-TF (0x04), such as an abort, ends the
                        // association without a reply.
                        if (type != 0x04) return;
                        // P-DATA-TF: PDV items of length, context id, control header (bit 0 command, bit 1 last) and data.
                        for (int at = 0; at < body.Length; )
                        {
                            int length = BigEndian(body, at, 4);
                            byte context = body[at + 4], header = body[at + 5];
                            // The PDV length counts the context id and header bytes, hence length
                            // - 2 bytes of data.
                            if ((header & 1) != 0) command.Write(body, at + 6, length - 2);
                            at += 4 + length;
                            // Data-set fragments and command fragments that are not last only
                            // advance to the next PDV.
                            if ((header & 1) == 0 || (header & 2) == 0) continue;
                            Dictionary<uint, byte[]> fields = Elements(command.ToArray());
                            // Emptied so the next request's command starts fresh.
                            command.SetLength(0);
                            // (0000,0100) is the command field; a (0000,0800) value of 0x0101
                            // means no data set follows.
                            ushort field = BitConverter.ToUInt16(fields[0x00000100u], 0);
                            lock (Requests) Requests.Add(field);
                            bool dataSet = BitConverter.ToUInt16(fields[0x00000800u], 0) != 0x0101;
                            // The data set arrives in later PDUs and is read and discarded before
                            // any answer is sent.
                            if (dataSet) SkipDataSet(stream);
                            if (status != null) WritePdu(stream, 0x04, Response(context, fields, field));
                        }
                    }
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>A-ASSOCIATE-AC: the request's fixed part, the application context, each presentation context accepted.</summary>
        private static byte[] AssociateAccept(byte[] request)
        {
            var accept = new MemoryStream();
            // Echoes the first 68 bytes: protocol version, reserved, the called and calling AE
            // titles, and reserved.
            accept.Write(request, 0, 68);
            Item(accept, 0x10, Encoding.ASCII.GetBytes("1.2.840.10008.3.1.1.1"));
            // Variable items follow the fixed part, each with a type, a reserved byte and a
            // two-byte big-endian length, so each step skips 4 + length.
            for (int at = 68; at < request.Length; at += 4 + BigEndian(request, at + 2, 2))
            {
                // Only presentation context items (0x20) are answered; the request's application
                // context and user information are skipped.
                if (request[at] != 0x20) continue;
                var context = new MemoryStream();
                // Holds the context id, a reserved byte, result 0 (acceptance) and another
                // reserved byte.
                context.Write(new byte[] { request[at + 4], 0, 0, 0 }, 0, 4);
                Item(context, 0x40, Encoding.ASCII.GetBytes("1.2.840.10008.1.2"));
                Item(accept, 0x21, context.ToArray());
            }
            var user = new MemoryStream();
            // Maximum length 0x00004000, that is 16384 bytes.
            Item(user, 0x51, new byte[] { 0, 0, 0x40, 0 });
            Item(user, 0x52, Encoding.ASCII.GetBytes("1.2.3.4"));
            Item(accept, 0x50, user.ToArray());
            return accept.ToArray();
        }

        /// <summary>The response command: the request's SOP class and instance, its message id, no data set, the status.</summary>
        private byte[] Response(byte context, Dictionary<uint, byte[]> request, ushort field)
        {
            var elements = new MemoryStream();
            // Echoes the affected SOP class if present, else the requested one (0000,0003), always
            // written as affected (0000,0002).
            Element(elements, 0x00000002u, request.ContainsKey(0x00000002u) ? request[0x00000002u] : request[0x00000003u]);
            // Setting bit 15 turns the request's command field into the response's, e.g. 0x0140
            // into 0x8140.
            Element(elements, 0x00000100u, BitConverter.GetBytes((ushort)(field | 0x8000)));
            // The request's message ID becomes the message ID being responded to.
            Element(elements, 0x00000120u, request[0x00000110u]);
            Element(elements, 0x00000800u, BitConverter.GetBytes((ushort)0x0101));
            // Response is called only when status is set, so Value is present here.
            Element(elements, 0x00000900u, BitConverter.GetBytes(status.Value));
            // Only an affected SOP instance UID (0000,1000) is echoed.
            if (request.ContainsKey(0x00001000u)) Element(elements, 0x00001000u, request[0x00001000u]);
            var command = new MemoryStream();
            // The group length is the byte count of the elements after it, so it is measured
            // before they are appended.
            Element(command, 0x00000000u, BitConverter.GetBytes((uint)elements.Length));
            elements.WriteTo(command);
            var pdv = new MemoryStream();
            // The PDV length covers the context id, the header and the command, so a 100-byte
            // command gives 102.
            pdv.Write(BigEndian(command.Length + 2), 0, 4);
            pdv.WriteByte(context);
            // Header 3 sets bit 0 (command) and bit 1 (last fragment).
            pdv.WriteByte(3);
            command.WriteTo(pdv);
            return pdv.ToArray();
        }

        /// <summary>Reads the P-DATA-TF PDUs of a data set up to its last fragment.</summary>
        private static void SkipDataSet(NetworkStream stream)
        {
            while (true)
            {
                byte type;
                byte[] body = ReadPdu(stream, out type);
                bool last = false;
                // A PDU may hold several PDVs; any with bit 1 set ends the data set once this PDU
                // is read.
                for (int at = 0; at < body.Length; at += 4 + BigEndian(body, at, 4))
                    last |= (body[at + 5] & 2) != 0;
                if (last) return;
            }
        }

        /// <summary>The elements of an implicit VR little endian data set by tag.</summary>
        private static Dictionary<uint, byte[]> Elements(byte[] data)
        {
            var elements = new Dictionary<uint, byte[]>();
            // Stops when fewer than 8 bytes remain for an element header.
            for (int at = 0; at + 8 <= data.Length; )
            {
                // The group is the first little-endian ushort and the element the second, so group
                // 0x0000, element 0x0100 gives 0x00000100.
                uint tag = (uint)(BitConverter.ToUInt16(data, at) << 16 | BitConverter.ToUInt16(data, at + 2));
                int length = BitConverter.ToInt32(data, at + 4);
                var value = new byte[length];
                Array.Copy(data, at + 8, value, 0, length);
                // A repeated tag keeps its last value.
                elements[tag] = value;
                at += 8 + length;
            }
            return elements;
        }

        /// <summary>
        /// Writes one element in implicit VR little endian: group, element, 32-bit length, then the
        /// value.
        /// </summary>
        private static void Element(MemoryStream stream, uint tag, byte[] value)
        {
            stream.Write(BitConverter.GetBytes((ushort)(tag >> 16)), 0, 2);
            stream.Write(BitConverter.GetBytes((ushort)tag), 0, 2);
            stream.Write(BitConverter.GetBytes(value.Length), 0, 4);
            stream.Write(value, 0, value.Length);
        }

        /// <summary>
        /// Writes an item: type, a reserved zero, a two-byte big-endian length and the value; the
        /// length field holds only 16 bits, so values stay below 65536 bytes.
        /// </summary>
        private static void Item(MemoryStream stream, byte type, byte[] value)
        {
            stream.WriteByte(type);
            stream.WriteByte(0);
            stream.WriteByte((byte)(value.Length >> 8));
            stream.WriteByte((byte)value.Length);
            stream.Write(value, 0, value.Length);
        }

        private static byte[] ReadPdu(NetworkStream stream, out byte type)
        {
            // The PDU header is the type, a reserved byte and a four-byte big-endian body length.
            byte[] header = ReadFully(stream, 6);
            type = header[0];
            return ReadFully(stream, BigEndian(header, 2, 4));
        }

        private static void WritePdu(NetworkStream stream, byte type, byte[] body)
        {
            stream.Write(new byte[] { type, 0 }, 0, 2);
            stream.Write(BigEndian(body.Length), 0, 4);
            stream.Write(body, 0, body.Length);
        }

        /// <summary>
        /// Loops because a NetworkStream read may return fewer bytes than asked. A read of 0 means
        /// the peer closed, which is reported as an IOException that Serve swallows.
        /// </summary>
        private static byte[] ReadFully(NetworkStream stream, int count)
        {
            var bytes = new byte[count];
            for (int done = 0; done < count; )
            {
                int read = stream.Read(bytes, done, count - done);
                if (read <= 0) throw new IOException("closed");
                done += read;
            }
            return bytes;
        }

        private static int BigEndian(byte[] bytes, int at, int count)
        {
            int value = 0;
            // For example, bytes 00 00 40 02 give 16386.
            for (int i = 0; i < count; i++) value = value << 8 | bytes[at + i];
            return value;
        }

        /// <summary>
        /// Only the low 32 bits are written, most significant byte first.
        /// </summary>
        private static byte[] BigEndian(long value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }
}

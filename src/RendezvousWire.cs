/*
 * The few messages of the ID servers' rendezvous protocol (protobuf) that the reply
 * probe sends and reads, written and read by hand: RendezvousMessage's oneof fields register_pk
 * (15), register_pk_response (16), test_nat_request (20) and test_nat_response (21), and the TCP
 * framing, a little-endian length header of 1 to 4 bytes whose two low bits give its size less one.
 * UDP datagrams carry bare messages. The stand-in server in stubs/ compiles this same file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PrilaVia
{
    internal static class RendezvousWire
    {
        internal const int RegisterPk = 15;
        internal const int RegisterPkResponse = 16;
        internal const int TestNatRequest = 20;
        internal const int TestNatResponse = 21;
        internal const int InvalidIdFormat = 5;

        /// <summary>
        /// RegisterPkResponse.Result names by value; 1 is unused by the protocol.
        /// </summary>
        internal static readonly string[] ResultNames = { "OK", "1", "UUID_MISMATCH", "ID_EXISTS", "TOO_FREQUENT", "INVALID_ID_FORMAT", "NOT_SUPPORT", "SERVER_ERROR" };

        /// <summary>
        /// A varint field (wire type 0); proto3 leaves a zero value out.
        /// </summary>
        internal static byte[] Int(int field, long value)
        {
            if (value == 0) return new byte[0];
            MemoryStream s = new MemoryStream();
            Varint(s, (ulong)(field << 3));
            // A negative int32 is sign-extended to ten bytes, as protobuf writes it.
            Varint(s, (ulong)value);
            return s.ToArray();
        }

        /// <summary>
        /// A length-delimited field (wire type 2), written even when empty so that an empty
        /// message still names its oneof case.
        /// </summary>
        internal static byte[] Bytes(int field, byte[] value)
        {
            MemoryStream s = new MemoryStream();
            Varint(s, (ulong)(field << 3 | 2));
            Varint(s, (ulong)value.Length);
            s.Write(value, 0, value.Length);
            return s.ToArray();
        }

        /// <summary>
        /// A RendezvousMessage whose oneof case is kind, holding the given fields.
        /// </summary>
        internal static byte[] Message(int kind, params byte[][] fields)
        {
            MemoryStream body = new MemoryStream();
            foreach (byte[] f in fields) body.Write(f, 0, f.Length);
            return Bytes(kind, body.ToArray());
        }

        /// <summary>
        /// The fields of a message by number, the last one winning: a long for varints, a byte[]
        /// for length-delimited fields. Throws InvalidDataException on bytes that are no message.
        /// </summary>
        internal static Dictionary<int, object> Read(byte[] data)
        {
            Dictionary<int, object> fields = new Dictionary<int, object>();
            int at = 0;
            while (at < data.Length)
            {
                ulong tag = ReadVarint(data, ref at);
                int field = (int)(tag >> 3);
                if (field == 0) throw new InvalidDataException("field 0");
                switch ((int)(tag & 7))
                {
                    case 0: fields[field] = (long)ReadVarint(data, ref at); break;
                    case 1: at += 8; break;
                    case 5: at += 4; break;
                    case 2:
                        ulong length = ReadVarint(data, ref at);
                        if (length > (ulong)(data.Length - at)) throw new InvalidDataException("length past the end");
                        byte[] value = new byte[length];
                        Array.Copy(data, at, value, 0, value.Length);
                        at += value.Length;
                        fields[field] = value;
                        break;
                    default: throw new InvalidDataException("wire type " + (tag & 7));
                }
            }
            if (at > data.Length) throw new InvalidDataException("field past the end");
            return fields;
        }

        /// <summary>
        /// The oneof case of a RendezvousMessage and its body's fields; throws
        /// InvalidDataException when it holds no message.
        /// </summary>
        internal static int Kind(byte[] message, out Dictionary<int, object> body)
        {
            foreach (KeyValuePair<int, object> f in Read(message))
            {
                byte[] inner = f.Value as byte[];
                if (inner == null) continue;
                body = Read(inner);
                return f.Key;
            }
            throw new InvalidDataException("no message");
        }

        /// <summary>
        /// A varint field of a read body as int32, 0 when absent as proto3 means it.
        /// </summary>
        internal static int IntOf(Dictionary<int, object> body, int field)
        {
            object v;
            return body.TryGetValue(field, out v) && v is long ? (int)(long)v : 0;
        }

        /// <summary>
        /// The message with its TCP length header: length &lt;&lt; 2 | (header size - 1).
        /// </summary>
        internal static byte[] Frame(byte[] message)
        {
            long n = message.Length;
            int size = n <= 0x3F ? 1 : n <= 0x3FFF ? 2 : n <= 0x3FFFFF ? 3 : 4;
            long header = n << 2 | (long)(size - 1);
            byte[] framed = new byte[size + message.Length];
            for (int i = 0; i < size; i++) framed[i] = (byte)(header >> (8 * i));
            Array.Copy(message, 0, framed, size, message.Length);
            return framed;
        }

        /// <summary>
        /// The next framed message of a TCP stream, or null at its end.
        /// </summary>
        internal static byte[] ReadFrame(Stream stream)
        {
            int first = stream.ReadByte();
            if (first < 0) return null;
            byte[] rest = Fill(stream, first & 3);
            long header = first;
            for (int i = 0; i < rest.Length; i++) header |= (long)rest[i] << (8 * (i + 1));
            // A header of at most 4 bytes caps the length below 1 GiB; the limit keeps a stray
            // stream from making a huge buffer.
            if ((header >> 2) > 1 << 20) throw new InvalidDataException("frame too long");
            return Fill(stream, (int)(header >> 2));
        }

        /// <summary>
        /// Exactly count bytes of the stream; throws EndOfStreamException when it ends first.
        /// </summary>
        private static byte[] Fill(Stream stream, int count)
        {
            byte[] data = new byte[count];
            for (int at = 0; at < count; )
            {
                int n = stream.Read(data, at, count - at);
                if (n <= 0) throw new EndOfStreamException();
                at += n;
            }
            return data;
        }

        /// <summary>Writes a base-128 varint.</summary>
        private static void Varint(Stream s, ulong value)
        {
            for (; value >= 0x80; value >>= 7) s.WriteByte((byte)(value | 0x80));
            s.WriteByte((byte)value);
        }

        /// <summary>Reads the base-128 varint at at and moves past it.</summary>
        private static ulong ReadVarint(byte[] data, ref int at)
        {
            ulong value = 0;
            for (int shift = 0; shift < 64; shift += 7)
            {
                if (at >= data.Length) throw new InvalidDataException("varint past the end");
                byte b = data[at++];
                value |= (ulong)(b & 0x7F) << shift;
                if (b < 0x80) return value;
            }
            throw new InvalidDataException("varint too long");
        }
    }
}

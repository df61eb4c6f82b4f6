// Stand-in for the Thunderbolt driver: its wire format, written and read here on its own (the app's
// drivers_api classes are not used). Every field is an 8-byte little-endian length followed by the
// field's bytes: numbers at their width, booleans as one byte, strings as UTF-16, byte vectors as
// they are. Each payload starts with a header: data version (uint), sequence number (ulong),
// timestamp in ms (ulong).
using System;
using System.IO;
using System.Text;

namespace Windows.StandIn.Controllers
{
    internal sealed class WireWriter
    {
        private readonly MemoryStream _stream = new MemoryStream();

        internal byte[] ToArray() => _stream.ToArray();

        internal WireWriter Header(uint dataVersion, ulong sequence, ulong timestampMs)
        {
            return U32(dataVersion).U64(sequence).U64(timestampMs);
        }

        internal WireWriter U8(byte value) => Bytes(new[] { value });
        internal WireWriter U16(ushort value) => Bytes(BitConverter.GetBytes(value));
        internal WireWriter U32(uint value) => Bytes(BitConverter.GetBytes(value));
        internal WireWriter U64(ulong value) => Bytes(BitConverter.GetBytes(value));
        internal WireWriter Bool(bool value) => Bytes(new[] { value ? (byte)1 : (byte)0 });
        internal WireWriter Str(string value) => Bytes(Encoding.Unicode.GetBytes(value ?? ""));

        internal WireWriter Bytes(byte[] value)
        {
            value ??= Array.Empty<byte>();
            _stream.Write(BitConverter.GetBytes((ulong)value.Length), 0, 8);
            _stream.Write(value, 0, value.Length);
            return this;
        }

        /// <summary>The four reserved uints and two reserved strings that end most payloads.</summary>
        internal WireWriter Reserved()
        {
            return U32(0).U32(0).U32(0).U32(0).Str("").Str("");
        }
    }

    /// <summary>Reads what the app sends; a malformed field throws FormatException.</summary>
    internal sealed class WireReader
    {
        private readonly byte[] _data;
        private int _position;

        internal WireReader(byte[] data)
        {
            _data = data;
        }

        internal uint U32() => BitConverter.ToUInt32(_Fixed(4), 0);
        internal ulong U64() => BitConverter.ToUInt64(_Fixed(8), 0);
        internal byte U8() => _Fixed(1)[0];
        internal string Str() => Encoding.Unicode.GetString(Bytes());

        internal byte[] Bytes()
        {
            var length = BitConverter.ToUInt64(_Take(8), 0);
            if (length > (ulong)(_data.Length - _position))
            {
                throw new FormatException("a field's length runs past the input");
            }
            return _Take((int)length);
        }

        /// <summary>Reads the header and checks the data version; gives nothing else back.</summary>
        internal void Header(uint expectedVersion)
        {
            var version = U32();
            if (version != expectedVersion)
            {
                throw new FormatException("data version " + version + ", expected " + expectedVersion);
            }
            U64();
            U64();
        }

        internal void Reserved()
        {
            U32(); U32(); U32(); U32(); Str(); Str();
        }

        private byte[] _Fixed(int size)
        {
            var field = Bytes();
            if (field.Length != size)
            {
                throw new FormatException("a field of " + field.Length + " bytes, expected " + size);
            }
            return field;
        }

        private byte[] _Take(int count)
        {
            if (count > _data.Length - _position)
            {
                throw new FormatException("the input ends inside a field");
            }
            var bytes = new byte[count];
            Array.Copy(_data, _position, bytes, 0, count);
            _position += count;
            return bytes;
        }
    }
}

// Stand-in of Windows.Storage.Streams.DataReader over a buffer: reads its bytes in order.
using System;
using System.Runtime.InteropServices.WindowsRuntime;

namespace Windows.Storage.Streams
{
    public sealed class DataReader
    {
        private readonly byte[] _data;
        private int _position;

        private DataReader(byte[] data)
        {
            _data = data;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            return new DataReader(buffer.ToArray());
        }

        public uint UnconsumedBufferLength => (uint)(_data.Length - _position);

        /// <summary>Fills value with the next bytes; fails when fewer are left.</summary>
        public void ReadBytes(byte[] value)
        {
            if (value.Length > UnconsumedBufferLength)
            {
                throw new InvalidOperationException("The operation attempted to access data outside the valid range.");
            }
            Array.Copy(_data, _position, value, 0, value.Length);
            _position += value.Length;
        }
    }
}

// Stand-in of Windows.Storage.Streams.IBuffer and of the .NET projection's byte array helpers
// (AsBuffer, ToArray): a buffer is a view on a byte array.
using System;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    /// <summary>A buffer over a byte array; the controller stand-in reads and writes Data directly.</summary>
    internal sealed class ArrayBuffer : IBuffer
    {
        internal byte[] Data { get; }

        internal ArrayBuffer(byte[] data)
        {
            Data = data;
            Length = (uint)data.Length;
        }

        public uint Capacity => (uint)Data.Length;

        private uint _length;
        public uint Length
        {
            get => _length;
            set
            {
                if (value > Capacity)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }
                _length = value;
            }
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            return new ArrayBuffer(source);
        }

        public static byte[] ToArray(this IBuffer source)
        {
            var data = ((ArrayBuffer)source).Data;
            var copy = new byte[source.Length];
            Array.Copy(data, copy, copy.Length);
            return copy;
        }
    }
}

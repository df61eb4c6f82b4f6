/*
 * Defines the payloads exchanged with the driver and the length-prefixed binary format that
 * carries them. Every field is an 8-byte length, encoded by BitConverter in the machine's byte
 * order, followed by that many bytes; strings are UTF-16 and numbers use BitConverter layouts.
 * Outgoing types fill _Serialize through DriverApiOutputStream and incoming types fill
 * _Deserialize through DriverApiInputStream, while the direction a type does not use returns
 * false. Both streams work on a caller's MemoryStream and advance its position field by field, so
 * read order must match write order exactly. Most failures come back as false rather than as
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace drivers_api
{
    // Device information
    public sealed class ApprovedConnectionInfo : IDriverApiData
    {
        /// <summary>
        /// Read as a byte vector, so its length comes from the stream's prefix rather than a fixed
        /// width.
        /// </summary>
        public Byte[] m_uniqueID;
        public String m_modelName;
        public String m_vendorName;
        public Boolean m_inPreBoot;
        public UInt32 m_reserved1;
        public UInt32 m_reserved2;
        public UInt32 m_reserved3;
        public UInt32 m_reserved4;
        public String m_reservedStr1;
        public String m_reservedStr2;

        public ApprovedConnectionInfo() 
        : base(2) {}

        /// <summary>
        /// Reads fields in declaration order; &amp; instead of &amp;&amp; still attempts every
        /// remaining field after a failed one, and the result is true only if all reads succeeded.
        /// </summary>
        public sealed override Boolean _Deserialize(DriverApiInputStream inputStream)
        {
            return true
            & inputStream.ReadByteVector(ref m_uniqueID)
            & inputStream.Read(ref m_modelName)
            & inputStream.Read(ref m_vendorName)
            & inputStream.Read(ref m_inPreBoot)
            & inputStream.Read(ref m_reserved1)
            & inputStream.Read(ref m_reserved2)
            & inputStream.Read(ref m_reserved3)
            & inputStream.Read(ref m_reserved4)
            & inputStream.Read(ref m_reservedStr1)
            & inputStream.Read(ref m_reservedStr2);
        }
    };

    // Collection of device information
    public sealed class ApprovedConnectionsList : IDriverApiData
    {
        /// <summary>
        /// Cleared and refilled on each _Deserialize, so entries from an earlier read do not
        /// accumulate.
        /// </summary>
        public List<ApprovedConnectionInfo> m_approvedConnections = new List<ApprovedConnectionInfo>();

        // reserved!  NO FUNCTION
        public UInt32 m_reserved1;
        public UInt32 m_reserved2;
        public UInt32 m_reserved3;
        public UInt32 m_reserved4;
        public String m_reservedStr1;
        public String m_reservedStr2;

        public ApprovedConnectionsList() 
        :   base(1)
        {  }

        public sealed override Boolean _Deserialize(DriverApiInputStream inputStream)
        {
            Boolean ok = true;

            m_approvedConnections.Clear();

            UInt64 count = 0;
            // The count is itself a length-prefixed UInt64, 16 bytes in all; if that read fails,
            // count stays 0 and no records are read. For example, count 2 reads two
            // ApprovedConnectionInfo records before m_reserved1.
            ok &= inputStream.Read(ref count);
            for (UInt64 i = 0; i < count; ++i)
            {
                ApprovedConnectionInfo deviceInfo = new ApprovedConnectionInfo();
                // A record that fails is still added; only ok carries the failure.
                ok &= deviceInfo.Deserialize(inputStream);
                m_approvedConnections.Add(deviceInfo);
            }

            ok &= inputStream.Read(ref m_reserved1);
            ok &= inputStream.Read(ref m_reserved2);
            ok &= inputStream.Read(ref m_reserved3);
            ok &= inputStream.Read(ref m_reserved4);
            ok &= inputStream.Read(ref m_reservedStr1);
            ok &= inputStream.Read(ref m_reservedStr2);

            return ok;
        }
    };

    // Firmware update data structure
    public sealed class FirmwareUpdateInfo : IDriverApiData
    {
        public byte[] m_routeString;
        public Boolean m_skipPreChecks;
        public UInt32 m_reserved1;
        public UInt32 m_reserved2;
        public UInt32 m_reserved3;
        public UInt32 m_reserved4;
        public String m_reservedStr1 = "Reserved"; // non-zero length string required for proper deserialization
        public String m_reservedStr2 = "Reserved"; // non-zero length string required for proper deserialization
        public Byte[] m_image;

        public FirmwareUpdateInfo() 
        : base(2) { }

        /// <summary>
        /// Write order must mirror the driver's reader. Route string and image go out as raw byte
        /// vectors with their own length as prefix; a null array makes its WriteField return false
        /// while the remaining fields are still written.
        /// </summary>
        public sealed override Boolean _Serialize(DriverApiOutputStream outputStream)
        {
            return true
            & outputStream.WriteField(m_routeString)
            & outputStream.Write(m_skipPreChecks)
            & outputStream.Write(m_reserved1)
            & outputStream.Write(m_reserved2)
            & outputStream.Write(m_reserved3)
            & outputStream.Write(m_reserved4)
            & outputStream.Write(m_reservedStr1)
            & outputStream.Write(m_reservedStr2)
            & outputStream.WriteField(m_image);
        }

        public sealed override Boolean _Deserialize(DriverApiInputStream inputStream)
        {
            // This type is only sent, so deserialization is refused outright.
            return false;
        }
    };

    // Firmware update status check data structure
    public sealed class FirmwareUpdateStatusInput : IDriverApiData
    {
        public byte[] m_routeString;

        public FirmwareUpdateStatusInput()
        : base(1) {}

        public sealed override Boolean _Serialize(DriverApiOutputStream outputStream)
        {
            // With a single term, && gives the same result as the & chains elsewhere.
            return true
                && outputStream.WriteField(m_routeString);
        }

        public sealed override Boolean _Deserialize(DriverApiInputStream inputStream)
        {
            return false;
        }
    }

    // Firmware update status check data structure
    public sealed class FirmwareUpdateStatusOutput : IDriverApiData
    {
        enum State
        {
            Idle,
            WritingToNvm,
            Authenticating,
            PowerCycling,
            Error
        }
        public byte[] m_routeString;
        public UInt32 m_state;
        public UInt32 m_bytesWritten;
        public UInt32 m_imageLength;

        public FirmwareUpdateStatusOutput()
        : base(2) {}

        /// <summary>
        /// The route string takes whatever length its prefix gives; each UInt32 requires a prefix
        /// of exactly 4, and any other value makes that read, and with it the whole result, false.
        /// </summary>
        public sealed override Boolean _Deserialize(DriverApiInputStream inputStream)
        {
            return
                inputStream.ReadByteVector(ref m_routeString)
                & inputStream.Read(ref m_state)
                & inputStream.Read(ref m_bytesWritten)
                & inputStream.Read(ref m_imageLength);
        }

        public sealed override Boolean _Serialize(DriverApiOutputStream outputStream)
        {
            // This type is only received, so serialization is refused outright.
            return false;
        }
    }

    // Builds on MemoryStream to give us an extendible [de]serialization mechanism that is network agnostic
    public sealed class DriverApiInputStream
    {
        /// <summary>
        /// Belongs to the caller; each read advances its Position, so calls must follow the order
        /// in which the fields were written.
        /// </summary>
        private MemoryStream m_memoryStream;
        public DriverApiInputStream(MemoryStream memoryStream)
        {
            m_memoryStream = memoryStream;
        }

        /// <summary>
        /// The same reference (including both null) counts as equal; exactly one null or differing
        /// lengths count as unequal; otherwise bytes are compared in order, so {1,2} against {1,3}
        /// returns false at index 1.
        /// </summary>
        public static Boolean ByteArraysEqual(Byte[] b1, Byte[] b2)
        {
            if (b1 == b2)
            {
                return true;
            }
            else if (b1 == null || b2 == null)
            {
                return false;
            }
            else if (b1.Length != b2.Length)
            {
                return false;
            }
            else
            {
                for (int i = 0; i < b1.Length; ++i)
                {
                    if (b1[i] != b2[i])
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        private UInt64 ReadLength()
        {
            // Get length (fixed size, UInt64)
            Byte[] length = new Byte[8];
            // If fewer than 8 bytes remain, the rest of the buffer stays zero, so an exhausted
            // stream yields length 0.
            m_memoryStream.Read(length, 0, 8);

            return System.BitConverter.ToUInt64(length, 0);
        }

        // Fixed size field
        private Byte[] ReadField(UInt64 size)
        {
            // Used only for fixed-width numbers: the prefix must equal the width, so a UInt32 read
            // expects 4. On a mismatch the 8 prefix bytes are already consumed and the value bytes
            // are not.
            UInt64 actualSize = ReadLength();
            if (actualSize != size)
            {
                // Each public Read overload catches this and turns it into a false result.
                throw new System.InvalidOperationException("Size mismatch: expected " + size + ", actual = " + actualSize);
            }

            // Read field
            Byte[] field = new Byte[size];
            // Every caller passes a size of 1, 2, 4 or 8, so the int cast cannot overflow.
            m_memoryStream.Read(field, 0, (int)size);
            return field;
        }

        // Length means something different than we expect for variable sized objects
        private Byte[] ReadVarSizeField(ref UInt64 size)
        {
            // Takes the prefix as the byte count, so a field of any length is consumed whole.
            size = ReadLength();

            // Read field
            Byte[] field = new Byte[size];
            m_memoryStream.Read(field, 0, (int)size);
            return field;
        }

        /// <summary>
        /// A UInt64 field occupies 16 bytes: prefix 8, then the value in host byte order. On
        /// failure data keeps its previous value.
        /// </summary>
        public Boolean Read(ref UInt64 data)
        {
            try
            {
                Byte[] bytes = ReadField(8);
                data = System.BitConverter.ToUInt64(bytes, 0);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public Boolean Read(ref UInt32 data)
        {
            try
            {
                Byte[] bytes = ReadField(4);
                data = System.BitConverter.ToUInt32(bytes, 0);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public Boolean Read(ref UInt16 data)
        {
            try
            {
                Byte[] bytes = ReadField(2);
                data = System.BitConverter.ToUInt16(bytes, 0);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public Boolean Read(ref Byte data)
        {
            try
            {
                Byte[] bytes = ReadField(1);
                data = bytes[0];
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike the numeric reads, any prefix length is accepted: the value is true if any byte
        /// is non-zero and false for an empty or all-zero field, so prefix 4 with bytes 00 01 00 00
        /// gives true.
        /// </summary>
        public Boolean Read(ref Boolean data)
        {
            try
            {
                UInt64 size = 0;
                Byte[] bytes = ReadVarSizeField(ref size);
                data = false;
                foreach (Byte b in bytes)
                {
                    // Returning at the first non-zero byte leaves nothing of the field unread,
                    // because the whole field was already consumed.
                    if (b != 0)
                    {
                        data = true;
                        return true;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same layout as ReadVarSizeField but does not report the length; a zero prefix
        /// yields an empty array, not null.
        /// </summary>
        public Boolean ReadByteVector(ref Byte[] bytes)
        {
            try
            {
                // Read length
                UInt64 length = ReadLength();
                // Allocate memory
                bytes = new Byte[length];
                // Read in the data
                m_memoryStream.Read(bytes, 0, (int)length);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decodes the field as UTF-16 little-endian to match Write(String), so prefix 6 with bytes
        /// 41 00 42 00 43 00 gives "ABC"; prefix 0 gives an empty string.
        /// </summary>
        public Boolean Read(ref String str)
        {
            try
            {
                // Read length
                UInt64 length = ReadLength();
                // Allocate memory
                Byte[] data = new Byte[length];
                // Read in the data
                m_memoryStream.Read(data, 0, (int)length);
                // Create the string
                str = Encoding.Unicode.GetString(data);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    // Builds on MemoryStream to give us an extendible [de]serialization mechanism that is network agnostic
    public sealed class DriverApiOutputStream
    {
        private MemoryStream m_memoryStream;
        public DriverApiOutputStream(MemoryStream memoryStream)
        {
            m_memoryStream = memoryStream;
        }

        /// <summary>
        /// Returns the shared stream's Position, which equals the bytes written only when writing
        /// began at position 0.
        /// </summary>
        public Int64 GetLength()
        {
            return m_memoryStream.Position;
        }

        /// <summary>
        /// Counterpart of ReadLength: writes the 8-byte BitConverter encoding of the length in host
        /// byte order.
        /// </summary>
        private void WriteLength(UInt64 length)
        {
            // TLV for fields within a structure.
            Byte[] lengthBytes = System.BitConverter.GetBytes(length);
            m_memoryStream.Write(lengthBytes, 0, 8);
        }

        public Boolean WriteField(Byte[] bytes)
        {
            try
            {
                // A null array throws here before anything is written, so the result is false and
                // the stream is left as it was.
                WriteLength((UInt64)bytes.Length);
                m_memoryStream.Write(bytes, 0, bytes.Length);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public Boolean Write(Byte data)
        {
            try
            {
                // Writes prefix 1 and then the byte, 9 bytes in all, which is the layout Read(ref
                // Byte) accepts.
                WriteLength(1);
                m_memoryStream.WriteByte(data);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public Boolean Write(UInt16 data)
        {
            // Numeric writes use BitConverter bytes, so the prefix equals the width (2, 4 or 8),
            // as the fixed-width reads require.
            return WriteField(System.BitConverter.GetBytes(data));
        }

        public Boolean Write(UInt32 data)
        {
            return WriteField(System.BitConverter.GetBytes(data));
        }

        public Boolean Write(UInt64 data)
        {
            return WriteField(System.BitConverter.GetBytes(data));
        }

        public Boolean Write(String str)
        {
            // UTF-16 takes two bytes per code unit, so the default "Reserved" is written with
            // prefix 16.
            return WriteField(Encoding.Unicode.GetBytes(str));
        }

        public Boolean Write(Boolean data)
        {
            // BitConverter writes a bool as one byte, 1 or 0, so the field is prefix 1 plus that
            // byte; Read(ref Boolean) accepts it because it takes any length.
            return WriteField(System.BitConverter.GetBytes(data));
        }
    }
}

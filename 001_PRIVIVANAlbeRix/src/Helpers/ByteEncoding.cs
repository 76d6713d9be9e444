using System;
using System.Text;

namespace PRIVIVAN.AlbeRix.Helpers
{
    /// <summary>
    /// Writes and reads values in byte arrays for IByteSerialize: an int as four bytes low byte
    /// first, a string as its int length (-1 for null) followed by its UTF-8 bytes.
    /// </summary>
    public static class ByteEncoding
    {
        public static int GetByteCount(string value)
        {
            return 4 + (value == null ? 0 : Encoding.UTF8.GetByteCount(value));
        }

        public static int GetByteCount(int value)
        {
            return 4;
        }

        /// <summary>
        /// Writes value at offset and returns the number of bytes written.
        /// </summary>
        public static int ToBytes(string value, byte[] bytes, int offset)
        {
            if (value == null)
                return ToBytes(-1, bytes, offset);

            int length = Encoding.UTF8.GetBytes(value, 0, value.Length, bytes, offset + 4);
            ToBytes(length, bytes, offset);
            return 4 + length;
        }

        public static int ToBytes(int value, byte[] bytes, int offset)
        {
            bytes[offset] = (byte)(value & 0xFF);
            bytes[offset + 1] = (byte)((value >> 8) & 0xFF);
            bytes[offset + 2] = (byte)((value >> 16) & 0xFF);
            bytes[offset + 3] = (byte)((value >> 24) & 0xFF);
            return 4;
        }

        /// <summary>
        /// Reads a string at offset; read gives the number of bytes it took.
        /// </summary>
        public static string ToString(byte[] bytes, int offset, out int read)
        {
            int length = ToInt(bytes, offset, out read);
            if (length < 0)
                return null;

            read += length;
            return Encoding.UTF8.GetString(bytes, offset + 4, length);
        }

        public static int ToInt(byte[] bytes, int offset, out int read)
        {
            read = 4;
            return bytes[offset]
                | (bytes[offset + 1] << 8)
                | (bytes[offset + 2] << 16)
                | (bytes[offset + 3] << 24);
        }
    }
}

using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;

namespace PRIVIVAN.AlbeRix.Helpers
{
    public static class Extensions
    {
        /// <summary>
        /// The bytes as space-separated two-digit hex, e.g. "0A FF 00".
        /// </summary>
        public static string ToHexString(this byte[] bytes)
        {
            if (bytes == null)
                return "";
            return string.Join(" ", bytes.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Parses space-separated hex bytes written as "0xNN" (the 0x may be left out); an empty
        /// or null string gives no bytes.
        /// </summary>
        public static byte[] FromHexString(this string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
                return new byte[0];

            var tokens = hex.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var bytes = new byte[tokens.Length];
            for (int i = 0; i < tokens.Length; i++)
            {
                var token = tokens[i];
                if (token.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    token = token.Substring(2);
                bytes[i] = byte.Parse(token, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return bytes;
        }

        /// <summary>
        /// Sets every element of the array to value.
        /// </summary>
        public static void SetAll<T>(this T[] array, T value)
        {
            for (int i = 0; i < array.Length; i++)
                array[i] = value;
        }

        /// <summary>
        /// The plain text of a SecureString.
        /// </summary>
        public static string ToClrString(this SecureString secure)
        {
            if (secure == null)
                return null;

            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.SecureStringToGlobalAllocUnicode(secure);
                return Marshal.PtrToStringUni(ptr, secure.Length);
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }
    }
}

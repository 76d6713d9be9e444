using System.Security.Cryptography;
using System.Text;

namespace PRIVIVAN.AlbeRix.Security
{
    /// <summary>
    /// Hash strings of text, e.g. to give a trouble code a unique key built from its fields.
    /// </summary>
    public static class Hash
    {
        public enum HashType { Md5 }

        /// <summary>
        /// Returns the hash of the UTF-8 bytes of the text as lower case hex digits.
        /// </summary>
        public static string GetHash(HashType type, string text)
        {
            using (HashAlgorithm algorithm = MD5.Create())
            {
                var bytes = algorithm.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                var result = new StringBuilder(bytes.Length * 2);
                foreach (var b in bytes)
                {
                    result.Append(b.ToString("x2"));
                }
                return result.ToString();
            }
        }
    }
}

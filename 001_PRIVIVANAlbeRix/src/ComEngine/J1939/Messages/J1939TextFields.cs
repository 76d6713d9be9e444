using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PRIVIVAN.AlbeRix.ComEngine.J1939.Messages {
    /// <summary>
    /// Splits the ASCII text of a J1939 identification message into its '*'-delimited fields.
    /// </summary>
    internal static class J1939TextFields {
        public static IList<string> Split(byte[] data, int offset) {
            if (data == null || offset >= data.Length)
                return new List<string>();

            // Trailing padding (0x00 / 0xFF) is not part of the text.
            int end = data.Length;
            while (end > offset && (data[end - 1] == 0x00 || data[end - 1] == 0xFF))
                end--;

            string text = Encoding.ASCII.GetString(data, offset, end - offset);
            var fields = text.Split('*').ToList();

            // A closing '*' ends the last field rather than starting an empty one.
            if (fields.Count > 1 && fields[fields.Count - 1].Length == 0)
                fields.RemoveAt(fields.Count - 1);

            return fields;
        }

        public static string Get(IList<string> fields, int index) {
            return index < fields.Count ? fields[index] : string.Empty;
        }
    }
}

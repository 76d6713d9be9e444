using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.ComEngine.J1939.Messages {
    /// <summary>
    /// Software Identification (PGN 65242, 0xFEDA): byte 0 is the number of fields, then the fields
    /// as '*'-delimited ASCII.
    /// </summary>
    public class PGNFEDA_SoftwareId {
        public IList<string> Fields { get; private set; }

        public static PGNFEDA_SoftwareId Parse(byte[] data) {
            var fields = J1939TextFields.Split(data, 1);
            int count = data != null && data.Length > 0 ? data[0] : 0;
            while (fields.Count > count)
                fields.RemoveAt(fields.Count - 1);

            return new PGNFEDA_SoftwareId { Fields = fields };
        }
    }
}

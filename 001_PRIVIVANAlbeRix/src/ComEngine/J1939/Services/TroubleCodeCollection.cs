using System.Collections;
using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.ComEngine.J1939.Services {
    /// <summary>
    /// The trouble codes of a DM1/DM2 message: two lamp status bytes, then 4 bytes per code.
    /// </summary>
    public class TroubleCodeCollection : IEnumerable<TroubleCodeCollection.Code> {
        public class Code {
            /// <summary>
            /// Suspect parameter number (19 bits).
            /// </summary>
            public int SPN { get; private set; }

            /// <summary>
            /// Failure mode identifier (5 bits).
            /// </summary>
            public int FMI { get; private set; }

            public Code(byte[] data, int offset) {
                SPN = data[offset] | (data[offset + 1] << 8) | ((data[offset + 2] & 0xE0) << 11);
                FMI = data[offset + 2] & 0x1F;
            }

            public override string ToString() {
                return "SPN " + SPN + " FMI " + FMI;
            }
        }

        private readonly List<Code> _codes = new List<Code>();

        public TroubleCodeCollection(J1939Packet packet) {
            var data = packet.Data;
            for (int i = 2; i + 4 <= data.Length; i += 4) {
                // An all-zero code means "no codes"; all 0xFF is padding.
                bool empty = data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 0;
                bool padding = data[i] == 0xFF && data[i + 1] == 0xFF && data[i + 2] == 0xFF && data[i + 3] == 0xFF;
                if (!empty && !padding)
                    _codes.Add(new Code(data, i));
            }
        }

        public IEnumerator<Code> GetEnumerator() {
            return _codes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }
}

/*
 * Reads the ECU identification payload from byte 0 as '*'-separated text and fills six properties
 * by field position (part number first, hardware id sixth), using Split to build the field list
 * and Get to read each slot.
 */
namespace PRIVIVAN.AlbeRix.ComEngine.J1939.Messages {
    /// <summary>
    /// ECU Identification Information (PGN 64965, 0xFDC5): '*'-delimited ASCII fields.
    /// </summary>
    public class PGNFDC5_EcuId {
        public string EcuPartNumber { get; set; }
        public string EcuSerialNumber { get; set; }
        public string EcuLocation { get; set; }
        public string EcuType { get; set; }
        public string EcuManufacturerName { get; set; }
        public string EcuHardwareId { get; set; }

        public static PGNFDC5_EcuId Parse(byte[] data) {
            var fields = J1939TextFields.Split(data, 0);
            // Get turns a missing field into an empty string rather than null; for example
            // "P1*S2*" splits to ["P1","S2"], so the part and serial numbers are set and the other
            // four are empty.
            return new PGNFDC5_EcuId {
                EcuPartNumber = J1939TextFields.Get(fields, 0),
                EcuSerialNumber = J1939TextFields.Get(fields, 1),
                EcuLocation = J1939TextFields.Get(fields, 2),
                EcuType = J1939TextFields.Get(fields, 3),
                EcuManufacturerName = J1939TextFields.Get(fields, 4),
                EcuHardwareId = J1939TextFields.Get(fields, 5)
            };
        }
    }
}

/*
 * Fills make, model, serial number and unit number, in that order, from the first four
 * '*'-separated fields of the payload read from byte 0.
 */
namespace PRIVIVAN.AlbeRix.ComEngine.J1939.Messages {
    /// <summary>
    /// Component Identification (PGN 65259, 0xFEEB): make, model, serial number and unit number,
    /// '*'-delimited ASCII.
    /// </summary>
    public class PGNFEEB_ComponentId {
        public string Make { get; set; }
        public string Model { get; set; }
        public string SerialNumber { get; set; }
        public string UnitNumber { get; set; }

        public static PGNFEEB_ComponentId Parse(byte[] data) {
            var fields = J1939TextFields.Split(data, 0);
            // Null data gives an empty list and all-padding data a single empty field, so in both
            // cases every property comes out as an empty string.
            return new PGNFEEB_ComponentId {
                Make = J1939TextFields.Get(fields, 0),
                Model = J1939TextFields.Get(fields, 1),
                SerialNumber = J1939TextFields.Get(fields, 2),
                UnitNumber = J1939TextFields.Get(fields, 3)
            };
        }
    }
}

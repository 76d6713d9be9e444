/*
 * Holds the fields of one data item: its identity, its display text, parse and conversion
 * expressions kept as strings, packet and controller ids, and value limits. It has no construction
 * logic of its own, so every property keeps its default until set.
 */
namespace PRIVIVAN.AlbeRix.Data.AppDatabase
{
    public class DataItemDescriptor
    {
        public int Id { get; set; }

        public string Tag { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string ParseExpression { get; set; }

        public string ConversionExpression { get; set; }

        public int PacketId { get; set; }

        public string DefaultUnit { get; set; }

        public string FormatString { get; set; }

        public int Interval { get; set; }

        public int EnumId { get; set; }

        public bool EngineeringOnly { get; set; }

        public bool UnitAbbreviate { get; set; }

        public long ControllerId { get; set;  }

        public double MaxValue { get; set; }

        public double MinValue { get; set; }

        public int ErrorValue { get; set; }

        public int NotAvailableValue { get; set; }

        public string ControllerKeys { get; set; }
    }
}

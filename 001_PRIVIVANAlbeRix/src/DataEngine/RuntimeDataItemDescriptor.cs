/*
 * Builds a runtime copy of a DataItemDescriptor. The constructor copies each field across, except
 * the conversion and parse expression strings, which are compiled into a DataItemExpression so the
 * item's raw bytes can be parsed and converted.
 */
using PRIVIVAN.AlbeRix.Data.AppDatabase;
using PRIVIVAN.AlbeRix.Helpers;

namespace PRIVIVAN.AlbeRix.DataEngine
{
    public class RuntimeDataItemDescriptor
    {
        public int Id { get; set; }
        public string Tag { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public IDataItemExpression Expression { get; set; }
        public int PacketId { get; set; }
        public string FormatString { get; set; }
        public int EnumId { get; set; }
        public bool EngineeringOnly { get; set; }
        public bool UnitAbbreviate { get; set; }
        public long ControllerId { get; set; }

        public RuntimeDataItemDescriptor(DataItemDescriptor descriptor)
        {
            Id = descriptor.Id;
            Tag = descriptor.Tag;
            Name = descriptor.Name;
            Description = descriptor.Description;
            // The conversion expression goes first and the parse expression second, matching
            // DataItemExpression's parameter order. Swapping them would compile each string into
            // the wrong delegate type.
            Expression = new DataItemExpression(descriptor.ConversionExpression, descriptor.ParseExpression);
            PacketId = descriptor.PacketId;
            FormatString = descriptor.FormatString;
            EnumId = descriptor.EnumId;
            EngineeringOnly = descriptor.EngineeringOnly;
            UnitAbbreviate = descriptor.UnitAbbreviate;
            ControllerId = descriptor.ControllerId;
        }
    }
}

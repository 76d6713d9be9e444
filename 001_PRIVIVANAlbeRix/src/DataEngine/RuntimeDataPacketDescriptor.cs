/*
 * Builds a runtime packet descriptor from a DataPacketDescriptor. It copies the ids and offsets,
 * and turns the filter, message and id-filter strings into byte arrays with FromHexString.
 */
using PRIVIVAN.AlbeRix.Data.AppDatabase;
using PRIVIVAN.AlbeRix.Helpers;

namespace PRIVIVAN.AlbeRix.DataEngine
{
    public class RuntimeDataPacketDescriptor
    {
        public int Id { get; set; }
        public string Tag { get; set; }
        public byte[] IdFilter { get; set; }
        public int IdFilterOffset { get; set; }
        public int DataOffset { get; set; }
        public byte[] Filter { get; set; }
        public byte[] Message { get; set; }

        public RuntimeDataPacketDescriptor(DataPacketDescriptor descriptor)
        {
            Id = descriptor.Id;
            Tag = descriptor.Tag;
            DataOffset = descriptor.DataOffset;
            // The three string fields are decoded once, at construction, so later readers of this
            // descriptor get byte arrays rather than strings.
            Filter = descriptor.Filter.FromHexString();
            Message = descriptor.Message.FromHexString();
            IdFilter = descriptor.IdFilter.FromHexString();
            IdFilterOffset = descriptor.IdFilterOffset;
        }
    }
}

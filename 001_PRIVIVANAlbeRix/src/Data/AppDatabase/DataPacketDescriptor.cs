/*
 * Describes one data packet's filters, offsets and message, and can produce a copy of itself
 * through ICloneable.
 */
using System;

namespace PRIVIVAN.AlbeRix.Data.AppDatabase
{
    public class DataPacketDescriptor : ICloneable
    {
        public int Id { get; set; }

        public string Tag { get; set; }

        public string IdFilter { get; set; }

        public int IdFilterOffset { get; set; }

        public int DataOffset { get; set; }

        public string Filter { get; set; }

        public string Message { get; set; }

        public object Clone()
        {
            // Strings are immutable, so the copy shares them, null ones included.
            return new DataPacketDescriptor()
            {
                DataOffset = DataOffset,
                Filter = Filter,
                Id = Id,
                IdFilter = IdFilter,
                IdFilterOffset = IdFilterOffset,
                Message = Message,
                Tag = Tag
            };
        }
    }
}

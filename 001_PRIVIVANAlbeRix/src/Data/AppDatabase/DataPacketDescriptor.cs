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
            // Each string goes through Substring(0, Length), which throws NullReferenceException
            // if Filter, IdFilter, Message or Tag is null, so all four must be set before Clone is
            // called.
            return new DataPacketDescriptor()
            {
                DataOffset = DataOffset,
                Filter = Filter.Substring(0, Filter.Length),
                Id = Id,
                IdFilter = IdFilter.Substring(0, IdFilter.Length),
                IdFilterOffset = IdFilterOffset,
                Message = Message.Substring(0, Message.Length),
                Tag = Tag.Substring(0, Tag.Length)
            };
        }
    }
}

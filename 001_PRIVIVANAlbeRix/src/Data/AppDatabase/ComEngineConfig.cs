/*
 * Maps one config-table row to an object by reading Id, ParameterId and ParameterValue by column
 * name; a missing or DBNull column leaves 0 or null, and an id stored as anything but Int64 throws
 * on unboxing.
 */
using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.Data.AppDatabase
{
    public class ComEngineConfig
    {
        public long Id { get; set; }

        public long ParameterId { get; set; }

        public string ParameterValue { get; set; }

        public static ComEngineConfig Create(IDictionary<string, object> fields)
        {
            return new ComEngineConfig
            {
                Id = (DBField.Get<long>(fields, "Id")),
                ParameterId = (DBField.Get<long>(fields, "ParameterId")),
                ParameterValue = DBField.Get<string>(fields, "ParameterValue")
            };
        }
    }
}

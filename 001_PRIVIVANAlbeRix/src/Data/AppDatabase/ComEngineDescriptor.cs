/*
 * Builds a communication-engine descriptor from one row and resolves its EngineDataType column
 * into a runtime Type.
 */
using System;
using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.Data.AppDatabase
{
    public class ComEngineDescriptor
    {
        public long Id { get; set; }

        public string Name { get; set;}

        public string ConfigTable { get; set; }

        public Type ComEngineDataType { get; set; }

        public static ComEngineDescriptor Create(IDictionary<string, object> fields)
        {
            // Null or empty leaves ComEngineDataType null; Type.GetType also yields null for a
            // name it cannot find, and types outside mscorlib and the calling assembly need an
            // assembly-qualified name.
            string engineDataType = DBField.Get<string>(fields, "EngineDataType");

            return new ComEngineDescriptor
            {
                Id = (DBField.Get<long>(fields, "Id")),
                Name = (DBField.Get<string>(fields, "Name")),
                ConfigTable = (DBField.Get<string>(fields, "ConfigTable")),
                ComEngineDataType = string.IsNullOrEmpty(engineDataType) ? null : Type.GetType(engineDataType)
            };
        }
    }
}

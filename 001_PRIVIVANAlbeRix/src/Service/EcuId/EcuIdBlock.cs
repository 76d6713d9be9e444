using System.Collections.Generic;
using PRIVIVAN.AlbeRix.Application;

namespace PRIVIVAN.AlbeRix.Service.EcuId
{
    /// <summary>
    /// The identification fields read from one ECU. AvailableFields are the templates a
    /// subclass offers; AddField stores a received field by name, replacing one of that name.
    /// </summary>
    public abstract class EcuIdBlock
    {
        private readonly Dictionary<string, EcuIdField> _fields = new Dictionary<string, EcuIdField>();

        public abstract IReadOnlyDictionary<string, EcuIdField> AvailableFields { get; }

        public IReadOnlyDictionary<string, EcuIdField> Fields
        {
            get { return _fields; }
        }

        public void AddField(EcuIdField field)
        {
            _fields[field.Name] = field;
        }
    }

    /// <summary>
    /// One identification field. A field with Ignore set leaves the block as if it never came.
    /// </summary>
    public class EcuIdField
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Value { get; set; }
        public byte[] RawValue { get; set; }
        public AppAccessLevel AccessLevel { get; set; }
        public int Order { get; set; }
        public bool Ignore { get; set; }
    }
}

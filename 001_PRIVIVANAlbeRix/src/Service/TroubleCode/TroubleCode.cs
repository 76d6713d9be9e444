using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.Service.TroubleCode
{
    /// <summary>
    /// One trouble code. AvailableFields are the templates a subclass offers; AddField stores a
    /// field by name, replacing one of that name. GetHash identifies the code.
    /// </summary>
    public abstract class TroubleCode
    {
        private readonly Dictionary<string, TroubleCodeField> _fields = new Dictionary<string, TroubleCodeField>();

        public abstract IReadOnlyDictionary<string, TroubleCodeField> AvailableFields { get; }

        public IReadOnlyDictionary<string, TroubleCodeField> Fields
        {
            get { return _fields; }
        }

        public abstract string GetHash();

        public void AddField(TroubleCodeField field)
        {
            _fields[field.Name] = field;
        }
    }

    public class TroubleCodeField
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public object Value { get; set; }
        public object RawValue { get; set; }
    }
}

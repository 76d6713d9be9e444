/*
 * Carries one data item's identity, display text, scaled and raw readings, formatting hints and
 * flags, tied to a controller id and a data item id. Clone hands out an independent copy.
 */
using System;

namespace PRIVIVAN.AlbeRix.Controllers.DataRequester
{
    public class RequesterDataItem : ICloneable
    {
        public string Tag { get; set; }
        public double Value { get; set; }
        public int RawValue { get; set; }
        public string Description { get; set; }
        public string Name { get; set; }
        public string FormatString { get; set; }
        public int EnumId { get; set; }
        public bool EngineeringOnly { get; set; }
        public bool UnitAbbreviate { get; set; }
        public long ControllerId { get; set; }
        public int DataItemId { get; set; }  

        /// <summary>
        /// Parameters come in a different order from the properties: name before description, and
        /// value before rawValue. engOnly fills EngineeringOnly and unitAbbr fills UnitAbbreviate.
        /// </summary>
        public RequesterDataItem(
            string tag,
            string name,
            string description,
            double value,
            int rawValue,
            string formatString,
            int enumId,
            bool engOnly,
            bool unitAbbr,
            long controllerId,
            int dataItemId)
        {
            Tag = tag;
            Value = value;
            Name = name;
            Description = description;
            RawValue = rawValue;
            FormatString = formatString;
            EnumId = enumId;
            EngineeringOnly = engOnly;
            UnitAbbreviate = unitAbbr;
            ControllerId = controllerId;
            DataItemId = dataItemId;
        }
        /// <summary>
        /// Only code inside this class or reflection can reach this empty constructor, so outside
        /// callers must supply every value.
        /// </summary>
        private RequesterDataItem()
        {            
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy. Every property is a value type or a string, so
        /// changing a property on the copy leaves the source unchanged.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}

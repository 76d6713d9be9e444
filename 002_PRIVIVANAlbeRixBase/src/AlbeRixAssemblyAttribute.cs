using System;

namespace PRIVIVAN.AlbeRix.Base
{
    /// <summary>
    /// Attribute for setting name/value pairs for an assembly.
    /// </summary>
    public class AlbeRixAssemblyAttribute : Attribute
    {
        /// <summary>
        /// The name of the item.
        /// </summary>
        public String Name { get; set; }

        /// <summary>
        /// The value of the named item.
        /// </summary>
        public String Value { get; set; }

        /// <summary>
        /// Construction.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public AlbeRixAssemblyAttribute(String name, String value)
        {
            Name = name;
            Value = value;
        }
    }
}

using System;

namespace PRIVIVAN.AlbeRix.Base
{
    /// <summary>
    /// Attribute for tagging static built-in value members with their initial values.
    /// </summary>
    public class AlbeRixValueAttribute : Attribute
    {
        private Object _value;

        /// <summary>
        /// The initial value to use for the value member.
        /// </summary>
        public Object Value
        {
            get
            {
                return _value;
            }
        }

        /// <summary>
        /// Construction.
        /// </summary>
        /// <param name="value"></param>
        public AlbeRixValueAttribute(Object value)
        {
            _value = value;
        }
    }
}

/*
 * Attribute that carries one default value as text, exposed through Value.
 */
using System;

namespace PRIVIVAN.AlbeRix.Config
{
    public class AlbeRixDefaultSettingValueAttribute : Attribute
    {
        public string Value
        {
            get;
            set;
        }

        /// <summary>
        /// Stores the given text unchanged, including null.
        /// </summary>
        public AlbeRixDefaultSettingValueAttribute(string defaultValue)
        {
            Value = defaultValue;
        }
    }
}

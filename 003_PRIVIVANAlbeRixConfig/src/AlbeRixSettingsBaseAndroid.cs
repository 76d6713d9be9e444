/*
 * Keeps settings in an in-memory dictionary keyed by property name. Init fills it from the public
 * instance properties of the template that carry the setting attribute. Save, Reset, Reload and
 * Upgrade are empty, so values live only as long as this object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

using System.Reflection.Emit;


namespace PRIVIVAN.AlbeRix.Config
{
    /// <summary>
    /// Summary description for AlbeRixSettingsBaseAndroid
    /// </summary>
    public class AlbeRixSettingsBaseAndroid : AlbeRixSettingsBase
    {

        private IDictionary<string, object> _values = new Dictionary<string, object>();

        public override void Save()
        {
        }

        public override void Reset()
        {
        }

        public override void Reload()
        {
        }

        public override void Upgrade()
        {
        }

        internal override void Init(object template)
        {
            PropertyInfo[] allprop = template.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (PropertyInfo prp in allprop)
            {
                object defaultValue=null;
                string propName = null;
                var attrs = System.Attribute.GetCustomAttributes(prp);

                foreach (System.Attribute attr in attrs)
                {
                    // This is an exact type comparison, so attributes derived from these types are
                    // ignored.
                    if (attr.GetType() == typeof(AlbeRixSettingAttribute))
                    {                        
                        propName = prp.Name;
                    }
                    else if (attr.GetType() == typeof(AlbeRixDefaultSettingValueAttribute))
                    {
                        // Converts the attribute's value to the property type; for example, "5" on
                        // an int property becomes 5. A value that can't be converted throws.
                        defaultValue = Convert.ChangeType((attr as AlbeRixDefaultSettingValueAttribute).Value, prp.PropertyType);
                    }
                }
                // Properties with only a default attribute are skipped. A marked property without
                // a default stores null.
                if (propName != null)
                {
                    // Add throws on a name that is already present, so a second Init on the same
                    // instance fails.
                    _values.Add(propName, defaultValue);
                }
            }            
        }

        protected override object GetValue(string prop)
        {
            // Reading a name that Init did not register throws KeyNotFoundException.
            return _values[prop];
        }

        protected override void SetValue(string prop, object value)
        {
            // Writing an unregistered name adds it instead of throwing.
            _values[prop] = value;
        }
    }
}

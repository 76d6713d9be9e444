using System;
using System.Linq;
using System.Reflection;

namespace PRIVIVAN.AlbeRix.Helpers
{
    /// <summary>
    /// Lets a class's public properties be read and written by name; names match regardless of
    /// case unless PropertiesCaseSensitive is true. A value of another type is converted to the
    /// property's type on write.
    /// </summary>
    public abstract class IndexableProperty
    {
        public virtual bool PropertiesCaseSensitive { get; set; }

        public object this[string propertyName]
        {
            get
            {
                return FindProperty(propertyName).GetValue(this, null);
            }
            set
            {
                var prop = FindProperty(propertyName);
                if (value != null && !prop.PropertyType.IsInstanceOfType(value))
                    value = Convert.ChangeType(value, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
                prop.SetValue(this, value, null);
            }
        }

        private PropertyInfo FindProperty(string propertyName)
        {
            var comparison = PropertiesCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var prop = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => p.GetIndexParameters().Length == 0 && string.Equals(p.Name, propertyName, comparison));
            if (prop == null)
                throw new ArgumentException("No property named " + propertyName + " in " + GetType().Name + ".", "propertyName");
            return prop;
        }
    }
}

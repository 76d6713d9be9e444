using System;
using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.Data.AppDatabase
{
    /// <summary>
    /// An parameter describes named types that the runtime data engine
    /// need to know the definition of.
    /// </summary>
    public class Parameter
    {
        /// <summary>
        /// A unique id for this parameter.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// The tag of this Parameter.
        /// </summary>
        public string ParameterName { get; set; }

        /// <summary>
        /// The type of the Parameter
        /// </summary>
        public Type ParameterType { get; set; }

        /// <summary>
        /// Create a Parameter object from a IDictionary
        /// </summary>
        public static Parameter Create(IDictionary<string, object> fields)
        {
            string s = DBField.Get<string>(fields, "ParameterType");
            Type type = string.IsNullOrEmpty(s) ? null : Type.GetType(s);

            return new Parameter()
            {
                Id = DBField.Get<long>(fields, "Id"),
                ParameterName = DBField.Get<string>(fields, "ParameterName"),
                ParameterType = type
            };
        }
    }
}

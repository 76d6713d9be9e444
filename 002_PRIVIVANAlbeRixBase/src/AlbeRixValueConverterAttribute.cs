using System;

namespace PRIVIVAN.AlbeRix.Base
{
    /// <summary>
    /// Attribute for tagging static built-in value members with a conversion method name.
    /// </summary>
    public class AlbeRixValueConverterAttribute : Attribute
    {
        private String _conversionMethod;

        /// <summary>
        /// The name of the conversion method for the value member.
        /// </summary>
        public String ConversionMethod
        {
            get
            {
                return _conversionMethod;
            }
        }

        /// <summary>
        /// Construction.
        /// </summary>
        /// <param name="conversionMethod"></param>
        public AlbeRixValueConverterAttribute(String conversionMethod)
        {
            _conversionMethod = conversionMethod;
        }
    }
}

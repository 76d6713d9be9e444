using System;

namespace PRIVIVAN.AlbeRix.Application
{
    /// <summary>
    /// Provides data for PrimaryAppAttribute attributes.
    /// </summary>
    public class PrimaryAppAttribute : Attribute
    {
        #region Constructors

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="appClassName">The fully qualified name of the primary application class.</param>
        /// <param name="configClassName">The fully qualified name of the primary configuration class.</param>
        public PrimaryAppAttribute(string appClassName, string configClassName)
        {
            AppClassName = appClassName;
            ConfigClassName = configClassName;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the fully qualified name of the primary application class.
        /// </summary>
        public string AppClassName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the fully qualified name of the primary configuration class.
        /// </summary>
        public string ConfigClassName
        {
            get;
            set;
        }

        #endregion
    }
}

using System;

namespace PRIVIVAN.AlbeRix.Base
{
    /// <summary>
    /// Attribute giving a class, property or enum field the name it is shown by.
    /// </summary>
    public class AlbeRixNameAttribute : Attribute
    {
        private String _name;

        /// <summary>
        /// The name.
        /// </summary>
        public String Name
        {
            get
            {
                return _name;
            }
        }

        /// <summary>
        /// The name, as displayed.
        /// </summary>
        public String DisplayName
        {
            get
            {
                return _name;
            }
        }

        /// <summary>
        /// Construction.
        /// </summary>
        /// <param name="name"></param>
        public AlbeRixNameAttribute(String name)
        {
            _name = name;
        }
    }
}

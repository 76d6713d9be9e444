/*
 * Marks a property as a setting and records its scope; the Windows backend turns the scope into a
 * System.Configuration attribute.
 */
using System;

namespace PRIVIVAN.AlbeRix.Config
{
    /// <summary>
    /// Summary description for AlbeRixSettingAttribute
    /// </summary>
    public class AlbeRixSettingAttribute: Attribute
    {
        public enum SettingType
        {
            Application,
            User
        }

        public AlbeRixSettingAttribute.SettingType Type { get; set; }

        public AlbeRixSettingAttribute(AlbeRixSettingAttribute.SettingType settingType)
        {
            this.Type = settingType;
        }
    }
}

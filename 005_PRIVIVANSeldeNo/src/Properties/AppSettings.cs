/*
 * A typed wrapper over the AlbeRixSettings indexer, shared through the single Default instance.
 * Each property uses its own name, via nameof, as the key. The attributes mark each setting as
 * user or application and give its default as text.
 */
using PRIVIVAN.AlbeRix.Config;

namespace PRIVIVAN.SeldeNo.Properties
{
    /// <summary>
    /// The application's settings: user settings are saved between runs, application settings
    /// keep their defaults.
    /// </summary>
    public sealed class AppSettings : AlbeRixSettings
    {
        public static AppSettings Default { get; } = new AppSettings();

        [AlbeRixSetting(AlbeRixSettingAttribute.SettingType.User)]
        [AlbeRixDefaultSettingValue("Metric")]
        public string UnitSystem
        {
            // The getter casts the stored value, so a value of another type placed in the indexer
            // under this key throws InvalidCastException here.
            get { return (string)this[nameof(UnitSystem)]; }
            set { this[nameof(UnitSystem)] = value; }
        }

        [AlbeRixSetting(AlbeRixSettingAttribute.SettingType.User)]
        [AlbeRixDefaultSettingValue("True")]
        public bool FilterDevices
        {
            get { return (bool)this[nameof(FilterDevices)]; }
            set { this[nameof(FilterDevices)] = value; }
        }

        [AlbeRixSetting(AlbeRixSettingAttribute.SettingType.User)]
        [AlbeRixDefaultSettingValue("")]
        public string LastEndPoint
        {
            get { return (string)this[nameof(LastEndPoint)]; }
            set { this[nameof(LastEndPoint)] = value; }
        }

        [AlbeRixSetting(AlbeRixSettingAttribute.SettingType.User)]
        [AlbeRixDefaultSettingValue("Speed250")]
        public SeldelioApp.ConnectionSpeed LastConnectionSpeed
        {
            get { return (SeldelioApp.ConnectionSpeed)this[nameof(LastConnectionSpeed)]; }
            set { this[nameof(LastConnectionSpeed)] = value; }
        }

        /// <summary>
        /// The DemoServer program, relative to this program's folder: its build in this checkout.
        /// </summary>
        [AlbeRixSetting(AlbeRixSettingAttribute.SettingType.Application)]
        [AlbeRixDefaultSettingValue("../../../../006_DemoServer/bin/Debug/net48/DemoServer.exe")]
        public string DemoServerPath
        {
            get { return (string)this[nameof(DemoServerPath)]; }
        }
    }
}

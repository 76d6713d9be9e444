using PRIVIVAN.AlbeRix.Config;

namespace PRIVIVAN.AlbeRix.Properties
{
    /// <summary>
    /// The library's own settings.
    /// </summary>
    public class AppSettings : AlbeRixSettings
    {
        private static AppSettings _default;

        public static AppSettings Default
        {
            get { return _default ?? (_default = new AppSettings()); }
        }

        /// <summary>
        /// J2534 receive packets come from a fixed pool of J2534PacketPoolSize objects, reused in turn.
        /// </summary>
        [AlbeRixSetting(AlbeRixSettingAttribute.SettingType.Application)]
        [AlbeRixDefaultSettingValue("False")]
        public bool PoolJ2534Packets
        {
            get { return (bool)this["PoolJ2534Packets"]; }
            set { this["PoolJ2534Packets"] = value; }
        }

        [AlbeRixSetting(AlbeRixSettingAttribute.SettingType.Application)]
        [AlbeRixDefaultSettingValue("1000")]
        public int J2534PacketPoolSize
        {
            get { return (int)this["J2534PacketPoolSize"]; }
            set { this["J2534PacketPoolSize"] = value; }
        }

        /// <summary>
        /// J2534 reads and writes hold a lock.
        /// </summary>
        [AlbeRixSetting(AlbeRixSettingAttribute.SettingType.Application)]
        [AlbeRixDefaultSettingValue("True")]
        public bool J2534ThreadLock
        {
            get { return (bool)this["J2534ThreadLock"]; }
            set { this["J2534ThreadLock"] = value; }
        }
    }
}

/*
 * Ties the wrapper to the Windows backend. The static UpgradeSettings call raises a static event
 * that each constructed instance subscribes to, so each of them runs Upgrade and then Save.
 */
using System;

namespace PRIVIVAN.AlbeRix.Config
{
    /// <summary>
    /// Summary description for AlbeRixSettings
    /// </summary>
    public class AlbeRixSettings : AlbeRixPlatformSettings<AlbeRixSettingsBaseWindows>
    {
        public AlbeRixSettings() : base(new AlbeRixSettingsBaseWindows())
        {
            SettingsNeedUpgraded += AlbeRixSettings_SettingsNeedUpgraded;
        }

          
        protected static event EventHandler SettingsNeedUpgraded;

        public static void UpgradeSettings()
        {
            SettingsNeedUpgraded?.Invoke(null, EventArgs.Empty);
        }

        private void AlbeRixSettings_SettingsNeedUpgraded(object sender, EventArgs e)
        {
            this.Upgrade();
            // Save is needed to persist the values that Upgrade brought over from earlier stored
            // settings.
            this.Save();
        }
    }
}

using PRIVIVAN.AlbeRix.Platform;
using PRIVIVAN.AlbeRix.Platform.Windows;

namespace PRIVIVAN.AlbeRix.Config
{
    /// <summary>
    /// The default configuration of a WinForms program.
    /// </summary>
    public class DefaultConfigWin : DefaultConfig
    {
        private IPlatform _platform;

        public DefaultConfigWin(object[] args) : base(args)
        {
        }

        public override IPlatform GetPlatform()
        {
            if (_platform == null)
            {
                _platform = new PlatformWindows();
            }
            return _platform;
        }
    }
}

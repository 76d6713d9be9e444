using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.Config;
using PRIVIVAN.AlbeRix.Data.AppDatabase;
using PRIVIVAN.AlbeRix.Platform;
using PRIVIVAN.AlbeRix.Platform.Windows;
using PRIVIVAN.AlbeRix.Service;
using PRIVIVAN.AlbeRix.UI.Screen;

// The application App.Instance makes in the test process (no config class: the default configuration).
[assembly: PrimaryApp("Tests.TestApp, Tests", "")]

namespace Tests
{
    /// <summary>
    /// The application object of the test process: the real platform, the default configuration and
    /// whatever application database a test sets.
    /// </summary>
    public class TestApp : IApplication
    {
        public IConfig Configuration { get; set; }
        public IPlatform Platform { get; } = new PlatformWindows();
        public ScreenManager ScreenManager { get { return null; } }
        public ServiceManager ServiceManager { get; } = new ServiceManager();
        public IAppData Data { get; set; }
        public IAppContext AppContext { get { return null; } }
    }
}

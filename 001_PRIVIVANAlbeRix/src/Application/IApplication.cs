/*
 * Gathers configuration, platform, screen and service managers, application data and window
 * context behind one interface; only Configuration has a setter.
 */
using PRIVIVAN.AlbeRix.Config;
using PRIVIVAN.AlbeRix.UI.Screen;
using PRIVIVAN.AlbeRix.Service;
using PRIVIVAN.AlbeRix.Data.AppDatabase;
using PRIVIVAN.AlbeRix.Platform;

namespace PRIVIVAN.AlbeRix.Application {
    public interface IApplication {
        IConfig Configuration { get; set; }
        IPlatform Platform { get; }
        ScreenManager ScreenManager { get; }
        ServiceManager ServiceManager { get; }
        IAppData Data { get; }
        IAppContext AppContext { get; }
    }
}

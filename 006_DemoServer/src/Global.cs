/*
 * Typed shortcuts to the platform app singleton and its configuration; each cast throws
 * InvalidCastException if the running instance or configuration is of another type.
 */
using PRIVIVAN.AlbeRix.Application;

namespace DemoServer
{
    class Global
    {
        public static DemoServerApp App
        {
            get
            {
                return (DemoServerApp)PRIVIVAN.AlbeRix.Application.App.Instance;
            }
        }

        public static DemoServerConfig Configuration
        {
            get
            {
                return (DemoServerConfig)Global.App.Configuration;
            }
        }
    }
}

/*
 * Sets up the diagnostic application. It takes its folders and database file from the executable's
 * directory and lists the demo modes, all of which start the one DemoServer program. It also
 * registers the screens and services of its controllers. The database connection string goes into
 * a read-only SecureString that is handed to SeldelioAppData over SQLite. Services are registered
 * per controller type: CTIS and bus controllers register their own, unknown-id controllers get
 * dedicated ECU-id and trouble-code services, and BaseControllerJ1939 gets the generic J1939 ones.
 * When a system is chosen, SetSystemConfiguration takes that system's first available controller
 * and raises ControllerConfigurationChanged with the screen to show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.Config;
using PRIVIVAN.AlbeRix.Controllers;
using PRIVIVAN.AlbeRix.Controllers.J1939;
using PRIVIVAN.AlbeRix.Data.AppDatabase;
using PRIVIVAN.AlbeRix.Data.DBStore.SQLite;
using PRIVIVAN.AlbeRix.Service.EcuId;
using PRIVIVAN.AlbeRix.Service.TroubleCode;
using PRIVIVAN.SeldeNo.Controllers;
using PRIVIVAN.SeldeNo.Controllers.Bus;
using PRIVIVAN.SeldeNo.Controllers.CTIS;
using PRIVIVAN.SeldeNo.Controllers.UnknownId;
using PRIVIVAN.SeldeNo.Data;
using PRIVIVAN.SeldeNo.Properties;
using PRIVIVAN.SeldeNo.Screens.Bus.Diagnostics;

namespace PRIVIVAN.SeldeNo
{
    /// <summary>
    /// The configuration of the diagnostic program: its folders and database, the demo modes served
    /// by the DemoServer program, the services of its controllers and the screens of its systems.
    /// </summary>
    public class SeldelioConfig : DefaultConfigWin, ISeldelioConfig
    {
        /// <summary>
        /// The database file sits in DataPath, the executable's folder, not in the per-machine
        /// shared folder.
        /// </summary>
        private const string DATABASE_FILE = "SeldelioApp.db";
        /// <summary>
        /// Every demo mode built by DemoMode gets this same channel size.
        /// </summary>
        private const int DEMO_COM_CHANNEL_SIZE = 5000;

        /// <summary>
        /// Raised only from SetControllerConfiguration, so SetSystemConfiguration reaches
        /// subscribers through it too.
        /// </summary>
        public event Action<ControllerConfigurationChangedArgs> ControllerConfigurationChanged;

        public string UserSharedDataPath { get; }
        public string ManualsPath { get; }
        public string DataPath { get; }
        public string ApplicationDatabase { get; }
        public bool DemoModeEnabled { get; }
        public IReadOnlyCollection<DemoModeConfig> DemoModes { get; }

        public SeldelioConfig(object[] args) : base(args)
        {
            // BaseDirectory is the application's own folder, so these paths do not change with the
            // process's working directory.
            var location = AppDomain.CurrentDomain.BaseDirectory;
            DataPath = location;
            ManualsPath = Path.Combine(location, "Manuals");
            ApplicationDatabase = Path.Combine(DataPath, DATABASE_FILE);
            // CommonApplicationData is a per-machine folder, so every user of the machine shares
            // this path.
            UserSharedDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PRIVIVAN", "SeldeNo");
            // Always true here; nothing in this class turns demo mode off.
            DemoModeEnabled = true;

            // A relative DemoServerPath setting is resolved against the executable's folder and
            // normalised by GetFullPath. An absolute setting wins, because Path.Combine returns a
            // rooted second path unchanged.
            var server = Path.GetFullPath(Path.Combine(location, AppSettings.Default.DemoServerPath));
            // All eleven modes point at the same server executable and differ only in name and
            // description.
            DemoModes = new List<DemoModeConfig>()
            {
                DemoMode("IxveNoServerCTIS", "Demo: CTIS 6x6 (built-in)", server),
                DemoMode("CTIS_4_Channel", "Demo: CTIS 4 Channel", server),
                DemoMode("CTIS_6_Channel", "Demo: CTIS 6 Channel", server),
                DemoMode("CTIS_8_Channel", "Demo: CTIS 8 Channel", server),
                DemoMode("CTIS_6_Channel_Unknown", "Demo: CTIS 6 Channel, Unknown ID", server),
                DemoMode("CTIS_6_Channel_Bootloader", "Demo: CTIS 6 Channel, Bootloader", server),
                DemoMode("CTIS_AG_4_Channel", "Demo: CTIS Ag 4 Channel", server),
                DemoMode("BUS_3_Controller", "Demo: Bus 3 Controller", server),
                DemoMode("BUS_2_Controller", "Demo: Bus 2 Controller", server),
                DemoMode("BUS_CTIS", "Demo: Bus and CTIS", server),
                DemoMode("Bootloader", "Demo: Bootloader", server)
            };
        }

        /// <summary>
        /// The connection string is "Data Source=" followed by the full path built in the
        /// constructor.
        /// </summary>
        public override IAppData CreateDatabaseInstance()
        {
            // SecureString has no constructor that takes a string, so it is filled one character
            // at a time. MakeReadOnly then stops any further change before the store receives it.
            var connectionString = new SecureString();
            foreach (var c in "Data Source=" + ApplicationDatabase)
            {
                connectionString.AppendChar(c);
            }
            connectionString.MakeReadOnly();
            return new SeldelioAppData<SQLiteDBStore>(connectionString);
        }

        public void RegisterDefaultScreens()
        {
            // The binding key is the bus system's Name (SystemType.BindingKey), so screen and
            // logic are looked up by that name.
            BindScreen<TestScreen, TestScreen>(SeldelioApp.SystemTypeBus.BindingKey);
            BindLogic<TestScreenLogic, TestScreenLogic, TestScreen>(SeldelioApp.SystemTypeBus.BindingKey);
        }

        public void RegisterDefaultServices()
        {
            // Each controller class registers its own services first; the remaining lines register
            // services keyed by controller type.
            CTISController.RegisterCtisServices();
            BusController.RegisterBusServices();
            // Unknown-id controllers get their own ECU-id and trouble-code implementations instead
            // of the generic J1939 ones below.
            App.Instance.ServiceManager.RegisterService<IEcuIdService, Controllers.UnknownId.Services.EcuIdService>(typeof(UnknownIdController));
            App.Instance.ServiceManager.RegisterService<ITroubleCodeService, Controllers.UnknownId.Services.TroubleCodeService>(typeof(UnknownIdController));
            // Any other J1939 controller (the bootloader's, an unknown-id controller's own address).
            App.Instance.ServiceManager.RegisterService<IEcuIdService, J1939EcuIdService>(typeof(BaseControllerJ1939));
            App.Instance.ServiceManager.RegisterService<ITroubleCodeService, J1939TroubleCodeService>(typeof(BaseControllerJ1939));
        }

        /// <summary>
        /// Registers with the screen manager the screens of the system the controller belongs to.
        /// </summary>
        public void RegisterControllerScreens(IController controller)
        {
            // Only bus controllers register a screen. The IsScreenRegistered check means a second
            // bus controller does not register TestScreen again, and every other controller
            // registers nothing.
            if (controller is BusController && !App.Instance.ScreenManager.IsScreenRegistered(typeof(TestScreen)))
            {
                App.Instance.ScreenManager.RegisterScreen(typeof(TestScreen), false, typeof(TestScreen));
            }
        }

        public void RegisterControllerServices(IController controller)
        {
            // Delegates entirely to the controller, so each controller type decides which services
            // it adds.
            controller.RegisterServices();
        }

        /// <summary>
        /// Tells the main window which controller the screens now serve and which screen to show.
        /// </summary>
        public void SetControllerConfiguration(IController controller)
        {
            // With no subscribers nothing happens. ActiveScreen is TestScreen only for a bus
            // controller; any other controller, or null, gets null.
            ControllerConfigurationChanged?.Invoke(new ControllerConfigurationChangedArgs()
            {
                NewController = controller,
                ActiveScreen = controller is BusController ? typeof(TestScreen) : null
            });
        }

        public void SetSystemConfiguration(SystemType sysType)
        {
            // A null system, or a system with no available controller, passes null, so subscribers
            // receive NewController = null and ActiveScreen = null. Otherwise the first match in
            // AvailableControllers order is used.
            SetControllerConfiguration(sysType?.GetSystemControllers().FirstOrDefault());
        }

        /// <summary>
        /// Fills in the channel size so that the list in the constructor only gives name,
        /// description and server.
        /// </summary>
        private static DemoModeConfig DemoMode(string name, string description, string server)
        {
            return new DemoModeConfig()
            {
                Name = name,
                Description = description,
                Server = server,
                ComChannelSize = DEMO_COM_CHANNEL_SIZE
            };
        }
    }
}

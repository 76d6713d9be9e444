// A minimal WinForms application for tests/PlatformTests.cs, started in a process of its own through
// WinFormsStartup: it prints what the framework signals ("form" as argument gives it a main form that
// is an IWindow) and shuts down from a worker thread when the registered message "PlatformProbe.Ping"
// reaches its message filter. With "client" it launches itself as a SimServer; started as a SimServer
// (autoshutdown=... parentpid=... comchannelsize=...) it answers through SimClient the way the
// DemoServer does and prints the load-app messages it gets. With "demo=<DemoServer.exe>" it connects an
// RP1210 link to the DemoServer's IxveNoServerCTIS and CTIS_6_Channel in turn, prints the CTIS status
// broadcasts it receives, and stays connected to the second until it is ended.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using PRIVIVAN.AlbeRix.ComLinks.RP1210;
using PRIVIVAN.AlbeRix.EndPoints;
using PRIVIVAN.AlbeRix.EndPoints.RP1210;
using PRIVIVAN.AlbeRix.Platform;
using PRIVIVAN.AlbeRix.Simulation;
using PRIVIVAN.AlbeRix.Simulation.Network;
using PRIVIVAN.AlbeRix.UI.AppWindow;

[assembly: PrimaryApp("PlatformProbe.ProbeApp, PlatformProbe", "PRIVIVAN.AlbeRix.Config.DefaultConfigWin, PRIVIVAN.AlbeRix.Windows")]

namespace PlatformProbe
{
    /// <summary>
    /// The process ends only when Main returns, after WinFormsStartup.GoMultiInstance comes back; a
    /// test that waits for its exit therefore also waits for its message loop to end.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Ends the process with exit code 3 after 30 s, so a probe whose loop never ends still
            // exits; the tests expect 0, so reaching this timer fails them.
            var watchdog = new System.Threading.Timer(_ => Environment.Exit(3), null, 30000, Timeout.Infinite);
            AppWindow.WindowInitialized += e => Console.WriteLine("WINDOW INITIALIZED " + e.Window.Name);
            AppWindow.WindowLoaded += e => Console.WriteLine("WINDOW LOADED " + e.Window.Name);

            var withForm = args.Length > 0 && args[0] == "form";
            // The factory gives a ProbeForm only for "form"; with any other first argument it
            // gives null and the app runs without a main form.
            WinFormsStartup.GoMultiInstance("PlatformProbe", () => withForm ? new ProbeForm() : null);
            // Runs only after the message loop has returned; the tests expect the count to be 0
            // here.
            Console.WriteLine("ENDED windows=" + AppWindow.Windows.Count);
            // Keeps the timer reachable until Main returns; an unreferenced System.Threading.Timer
            // can be collected and then never fires.
            GC.KeepAlive(watchdog);
        }
    }

    class ProbeApp : DefaultApp, IMessageFilter
    {
        private PlatformMessage _ping;
        private PlatformMessage _simServerMsg;
        private PlatformMessage _simServerInitMsg;
        private SimClient _simClient;
        private int _uiThreadId;

        /// <summary>
        /// The messages are registered before the filter is added, because PreFilterMessage
        /// compares every incoming message against these fields.
        /// </summary>
        protected override void OnAppReady()
        {
            base.OnAppReady();
            // Taken on the thread that runs OnAppReady, so the PING line can show whether the
            // filter ran on that same thread.
            _uiThreadId = Thread.CurrentThread.ManagedThreadId;
            _ping = Platform.GetMessenger().RegisterMessage("PlatformProbe.Ping");
            _simServerMsg = Platform.GetMessenger().RegisterMessage(SimServerComChannel.SimServerMsgId);
            _simServerInitMsg = Platform.GetMessenger().RegisterMessage(SimServerComChannel.SimServerInitMsgId);
            System.Windows.Forms.Application.AddMessageFilter(this);
            Console.WriteLine("READY " + Platform.GetType().Name + " context=" + (AppContext != null));
        }

        /// <summary>
        /// Both runners block on waits and sleeps, so they go to the thread pool and the UI thread
        /// keeps pumping the messages the filter handles.
        /// </summary>
        protected override void OnAppInitialized()
        {
            base.OnAppInitialized();
            Console.WriteLine("INITIALIZED");
            if (App.CommandLine.ContainsKey("client"))
            {
                ThreadPool.QueueUserWorkItem(_ => RunSimServerClient());
            }
            if (App.CommandLine.ContainsKey("demo"))
            {
                ThreadPool.QueueUserWorkItem(_ => RunDemoClient(App.CommandLine["demo"]));
            }
        }

        /// <summary>
        /// On success it returns without App.Shutdown, so the process stays connected until it is
        /// killed; any exception prints FAILED and shuts down.
        /// </summary>
        private static void RunDemoClient(string demoServerPath)
        {
            try
            {
                foreach (var app in new[] { "IxveNoServerCTIS", "CTIS_6_Channel" })
                {
                    SimServer.AddServer(app, new ServerConfigNetwork { Name = app, ServerPath = demoServerPath, TransmissionWrapper = RP1210EndPoint.WrapData });
                    // Single throws unless exactly one discovered network end point has the app's
                    // name, which lands in the catch as FAILED.
                    var endPoint = EndPoint.Discover(new List<Type> { typeof(NetworkEndPoint) }).Single(e => e.ConnectionString == app);
                    var link = new RP1210ComLink();
                    link.Connect(endPoint);
                    // Waits up to 10 s for PGN 0xFF00 from source address 0x33 only.
                    var status = link.GetProtocolEngine<J1939Engine>().WaitPGN(0xFF00, 10000, p => p.SourceAddress == 0x33);
                    Console.WriteLine($"STATUS {app} {status.PGN:X4} {status.SourceAddress:X2}");
                    if (app == "IxveNoServerCTIS")
                    {
                        // The process is looked up before Disconnect, so it can still be found and
                        // awaited afterwards.
                        var server = System.Diagnostics.Process.GetProcessById(SimServer.GetServerConfig(app).ProcessId);
                        link.Disconnect();
                        Console.WriteLine("DISCONNECTED exited=" + server.WaitForExit(5000));
                    }
                }
                // The test ends this process while it is connected: its DemoServer is to end with it.
                Console.WriteLine("SERVER " + SimServer.GetServerConfig("CTIS_6_Channel").ProcessId);
                return;
            }
            catch (Exception e)
            {
                Console.WriteLine("FAILED " + e);
            }
            App.Shutdown(false);
        }

        private static void RunSimServerClient()
        {
            try
            {
                // Its ServerPath is this program, so LaunchServer starts a second PlatformProbe;
                // that server reads the channel size back as "comchannelsize" in PreFilterMessage.
                var config = new ServerConfigNetwork { Name = "ProbeServer", ServerPath = "PlatformProbe.exe", ComChannelSize = 2000 };
                SimServer.AddServer(config.Name, config);
                SimServer.LaunchServer(config.Name);
                Console.WriteLine($"LAUNCHED {config.ServerAddress} {config.ServerPort}");
                SimServer.SendMessage(config.Name, new SimServerLoadAppMessage { AppName = "CTIS_6_Channel", ClientId = 5 });
                // Gives the server time to read and print the load-app message before StopServer
                // ends it.
                Thread.Sleep(1000);
                var server = System.Diagnostics.Process.GetProcessById(config.ProcessId);
                SimServer.StopServer(config.Name);
                Console.WriteLine("STOPPED exited=" + server.WaitForExit(5000));
            }
            catch (Exception e)
            {
                Console.WriteLine("FAILED " + e);
            }
            App.Shutdown(false);
        }

        /// <summary>
        /// Returning true consumes the message; false lets ordinary dispatch go on.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            var messenger = Platform.GetMessenger();
            // Only the first init message creates the client; later ones fall through to the
            // checks below.
            if (messenger.IsMessage(m.Msg, _simServerInitMsg) && _simClient == null)
            {
                _simClient = SimClient.Create(m.LParam.ToInt32(), Convert.ToInt32(App.CommandLine["comchannelsize"]));
                _simClient.ComChannel.SendMessage(new SimServerNetworkInitMessage { NetworkAddress = "127.0.0.1", NetworkPort = "6006" });
                return true;
            }
            // The WParam must equal this process's id, so messages meant for other servers are
            // ignored.
            if (messenger.IsMessage(m.Msg, _simServerMsg) && _simClient != null && m.WParam.ToInt32() == System.Diagnostics.Process.GetCurrentProcess().Id)
            {
                var load = _simClient.ComChannel.ReadMessage() as SimServerLoadAppMessage;
                Console.WriteLine($"LOADAPP {load?.AppName} {load?.ClientId}");
                return true;
            }
            if (!Platform.GetMessenger().IsMessage(m.Msg, _ping))
            {
                return false;
            }
            Console.WriteLine($"PING {m.WParam} {m.LParam} uithread={Thread.CurrentThread.ManagedThreadId == _uiThreadId}");
            // Queued rather than called, so the filter returns first and the shutdown comes from a
            // worker thread.
            ThreadPool.QueueUserWorkItem(_ => App.Shutdown(false));
            return true;
        }
    }

    class ProbeForm : Form, IWindow
    {
        public ProbeForm()
        {
            // The window events print this name; the form test waits for "ProbeWindow".
            Name = "ProbeWindow";
        }

        IWindow IWindow.Owner { get; set; }

        public object[] DisplayArgs { get; private set; }

        bool IWindow.ShowDialog(params object[] args)
        {
            DisplayArgs = args;
            // True only for DialogResult.OK; the arguments stay readable through DisplayArgs
            // afterwards.
            return ShowDialog() == DialogResult.OK;
        }
    }
}

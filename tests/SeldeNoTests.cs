/*
 * Tests of the application's start, its demo endpoints, the detection and selection of systems,
 * controller services, the bus test screen and the engineering-mode lock, all against the shared
 * SeldelioApp and its main window. The helpers at the end also serve SeldeNoServicesTests. Connect
 * picks a NetworkEndPoint by connection string, connects at Speed250 and returns the demo server's
 * process. WaitForSystem polls detection, and Disconnect closes the connection and waits for that
 * process to end. OnWindow runs a function on the main window's thread. Each connecting test
 * disconnects in finally, so a failed assertion leaves no open connection or running server
 * behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.EndPoints;
using PRIVIVAN.AlbeRix.EndPoints.RP1210;
using PRIVIVAN.AlbeRix.Service.EcuId;
using PRIVIVAN.AlbeRix.Service.TroubleCode;
using PRIVIVAN.AlbeRix.Simulation;
using PRIVIVAN.AlbeRix.UI.AppWindow;
using PRIVIVAN.SeldeNo;
using PRIVIVAN.SeldeNo.Controllers.Bus;
using PRIVIVAN.SeldeNo.Controllers.Bus.Messages;
using PRIVIVAN.SeldeNo.Controllers.CTIS;
using PRIVIVAN.SeldeNo.Screens.Bus.Diagnostics;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Same "App" collection as the other test classes, so these tests never run in parallel with
    /// them on the shared application.
    /// </summary>
    [Collection("App")]
    public class SeldeNoTests
    {
        /// <summary>
        /// Only Disconnect uses this limit, when it waits for the demo server to end.
        /// </summary>
        private const int WAIT_MS = 20000;

        private static SeldelioApp Seldelio => SeldelioApp.Instance;

        [Fact]
        public void TheStartOpensTheMainWindowWithItsScreenContainer()
        {
            // Windows are looked up by name; IsType fails if that entry is not an AppMainWindow.
            var window = Assert.IsType<AppMainWindow>(AppWindow.Windows["AppMainWindow"]);
            bool visible = false;
            string caption = null;
            // Both properties are read inside one Invoke on the main window's context, since
            // WinForms controls belong to the thread that created them.
            App.AppContext.MainWindowContext.Invoke(() => { visible = window.Visible; caption = window.Text; });
            Assert.True(visible);
            Assert.Equal(Seldelio.MainWindowCaption, caption);
            Assert.NotNull(Seldelio.ScreenManager);
        }

        [Fact]
        public void DemoEndpointStartsTheDemoServerAndLoadsItsApp()
        {
            // The demo endpoints are the NetworkEndPoints; their connection strings must match the
            // configured demo mode names, with order ignored.
            var endPoints = Seldelio.FindAvailableEndPoints(new List<Type>() { typeof(NetworkEndPoint) });
            Assert.Equal(((ISeldelioConfig)Seldelio.Configuration).DemoModes.Select(m => m.Name).OrderBy(n => n),
                         endPoints.Select(e => e.ConnectionString).OrderBy(n => n));
            Assert.All(endPoints, e => Assert.Contains("Demo:", e.Description));
            // Before any connection no demo mode may be active.
            Assert.False(Seldelio.DemoModeActive());

            var server = Connect("CTIS_6_Channel");
            try
            {
                WaitForSystem(SeldelioApp.SystemTypeCTIS);
                Assert.True(Seldelio.DemoModeActive());
                // The server process must still be running while the connection is open.
                Assert.False(server.HasExited);
                // CTIS_6_Channel's two controllers: the rear one at 0x33 and the front one at 0x99.
                Assert.True(DemoServerTests.WaitUntil(() => CTISController.Get(0x33)?.Position == CTISController.ControllerPosition.Rear &&
                                            CTISController.Get(0x99)?.Position == CTISController.ControllerPosition.Front));
                // The systems ListBox fills in asynchronously, so it is polled on the window
                // thread.
                Assert.True(DemoServerTests.WaitUntil(() => OnWindow(() => SystemsList().Items.Contains(SeldelioApp.SystemTypeCTIS))));
            }
            finally
            {
                Disconnect(server);
            }
            // After Disconnect the adapter state has to be back at NotConnected.
            Assert.Equal(SeldelioApp.AdapterConnectionState.NotConnected, Seldelio.AdapterState);
            // The window lists the systems of the current connection only.
            Assert.True(DemoServerTests.WaitUntil(() => OnWindow(() => SystemsList().Items.Count == 0)));
        }

        [Fact]
        public void TheEndPointListShowsEveryEndPoint_AndAtItsStartSelectsTheLastAdapterAndSpeed()
        {
            // The adapter from BusNode.Discover must appear among the RP1210 and network endpoints
            // with the same description, or Single throws; one connection at Speed500 and a
            // disconnect give the lists their last adapter and speed.
            var adapter = BusNode.Discover();
            var types = new List<Type>() { typeof(RP1210EndPoint), typeof(NetworkEndPoint) };
            Seldelio.Connect(Seldelio.FindAvailableEndPoints(types).Single(e => e.Description == adapter.Description), SeldelioApp.ConnectionSpeed.Speed500, false);
            Assert.Equal(SeldelioApp.AdapterConnectionState.Connected, Seldelio.AdapterState);
            Seldelio.Disconnect();

            // The combo boxes come in layout order: index 0 lists endpoints and index 1 lists
            // speeds.
            var lists = OnWindow(() => EndPointAndSpeedLists());
            // Resetting the speed list first means that a later Speed500 can only come from
            // FindEndPoints restoring it.
            OnWindow(() => lists[1].SelectedIndex = 0);
            // FindEndPoints is void, so it is wrapped to return 0 as OnWindow requires a result.
            OnWindow(() => { MainWindow.FindEndPoints(); return 0; });
            var shown = OnWindow(() => lists[0].Items.Cast<object>().Select(lists[0].GetItemText).ToArray());
            // The list shows the endpoints in the order FindAvailableEndPoints returns them: the
            // real adapter first, then only demo entries.
            Assert.Equal(Seldelio.FindAvailableEndPoints(types).Select(e => e.Description), shown);
            Assert.Equal(adapter.Description, shown[0]);
            Assert.All(shown.Skip(1), d => Assert.StartsWith("Demo:", d));
            Assert.Equal(adapter.Description, OnWindow(() => ((IEndPointInfo)lists[0].SelectedItem).Description));
            Assert.Equal(SeldelioApp.ConnectionSpeed.Speed500, OnWindow(() => lists[1].SelectedItem));
        }

        [Fact]
        public void CtisSystemIsDetectedAndSelected()
        {
            var server = Connect("CTIS_6_Channel");
            try
            {
                WaitForSystem(SeldelioApp.SystemTypeCTIS);
                // A CTIS demo must not also be detected as a bus system.
                Assert.DoesNotContain(SeldelioApp.SystemTypeBus, Seldelio.DetectedSystems);
                // Selected here through the Id overload; the bus tests pass the SystemType itself.
                Seldelio.SelectSystem(SeldelioApp.SystemTypeCTIS.Id);
                Assert.Same(SeldelioApp.SystemTypeCTIS, Seldelio.SelectedSystem);
                Assert.Equal(SeldelioApp.SystemConnectionState.Connected, Seldelio.SystemState);
                Assert.NotNull(Seldelio.GetAController<CTISController>());
                // Selecting CTIS opens no screen, whereas selecting the bus system opens
                // TestScreen.
                Assert.Null(Seldelio.ScreenManager.GetActiveScreenRef());
            }
            finally
            {
                Disconnect(server);
            }
        }

        [Fact]
        public void BusSystemIsDetectedAndSelected()
        {
            // Without a connection the selection fails, and the main window lays out again.
            Seldelio.SelectSystem(SeldelioApp.SystemTypeBus);
            // With nothing connected, the selection leaves SelectedSystem null.
            Assert.Null(Seldelio.SelectedSystem);
            // Subscribes to Layout, forces a layout pass, unsubscribes, and reports whether the
            // event ran, all on the window thread.
            Assert.True(OnWindow(() =>
            {
                var laidOut = false;
                LayoutEventHandler onLayout = (s, e) => laidOut = true;
                MainWindow.Layout += onLayout;
                MainWindow.PerformLayout();
                MainWindow.Layout -= onLayout;
                return laidOut;
            }));

            var server = Connect("BUS_3_Controller");
            try
            {
                WaitForSystem(SeldelioApp.SystemTypeBus);
                Seldelio.SelectSystem(SeldelioApp.SystemTypeBus);
                Assert.Same(SeldelioApp.SystemTypeBus, Seldelio.SelectedSystem);
                Assert.Equal(SeldelioApp.SystemConnectionState.Connected, Seldelio.SystemState);
                // Controllers of all three positions must exist before their legends are read.
                Assert.True(DemoServerTests.WaitUntil(() => BusController.Get(BusController.ControllerPosition.Front) != null &&
                                            BusController.Get(BusController.ControllerPosition.Center) != null &&
                                            BusController.Get(BusController.ControllerPosition.Rear) != null));
                // Each address maps to the legend of its position: 0x2F front, 0x16 center, 0x15
                // rear.
                Assert.Equal("(F)", Seldelio.GetGraphLegendDesc(BusController.Get(0x2F)));
                Assert.Equal("(C)", Seldelio.GetGraphLegendDesc(BusController.Get(0x16)));
                Assert.Equal("(R)", Seldelio.GetGraphLegendDesc(BusController.Get(0x15)));
            }
            finally
            {
                Disconnect(server);
            }
        }

        /// <summary>
        /// Each case pairs a demo with the Id of the system it should produce; the system is found
        /// by Id in PossibleSystems.
        /// </summary>
        [Theory]
        [InlineData("CTIS_6_Channel", 0)]
        [InlineData("BUS_3_Controller", 1)]
        public void EcuIdAndTroubleCodesComeBackThroughTheControllersServices(string demo, int systemId)
        {
            var system = Seldelio.PossibleSystems.Single(s => s.Id == systemId);
            var server = Connect(demo);
            try
            {
                WaitForSystem(system);
                // Only the first controller of the system is exercised.
                var controller = system.GetSystemControllers().First();

                var ecuId = Seldelio.ServiceManager.GetService<IEcuIdService>(controller.GetType()).GetEcuId(controller);
                Assert.False(string.IsNullOrEmpty(ecuId.Fields["ECUPartNumber"].Value));

                var codes = Seldelio.ServiceManager.GetService<ITroubleCodeService>(controller.GetType());
                IList<TroubleCode> received = null;
                // Only a non-empty list for this controller is kept, so an empty report does not
                // end the wait; a later non-empty report replaces an earlier one.
                TroubleCodesReceivedDelegate onCodes = (c, list) => { if (c == controller && list.Count > 0) received = list; };
                codes.TroubleCodeReceived += onCodes;
                // Asks for trouble codes every 1000 ms until stopped in finally.
                codes.RequestTroubleCodes(controller, 1000);
                try
                {
                    Assert.True(DemoServerTests.WaitUntil(() => received != null));
                    // Every received code must produce a non-empty hash.
                    Assert.All(received, code => Assert.False(string.IsNullOrEmpty(code.GetHash())));
                }
                finally
                {
                    codes.StopRequestingTroubleCodes(controller);
                    // The handler is removed after stopping, so the shared service holds no
                    // reference to this test's variables.
                    codes.TroubleCodeReceived -= onCodes;
                }
            }
            finally
            {
                Disconnect(server);
            }
        }

        [Fact]
        public void SelectingTheBusSystemShowsTheTestScreenAndActivatesItsLogic()
        {
            var server = Connect("BUS_3_Controller");
            try
            {
                WaitForSystem(SeldelioApp.SystemTypeBus);
                Seldelio.SelectSystem(SeldelioApp.SystemTypeBus);
                // The null-conditional makes a missing screen fail the Equal check instead of
                // throwing.
                var active = Seldelio.ScreenManager.GetActiveScreenRef();
                Assert.Equal(typeof(TestScreen), active?.ScreenType);

                var logic = (TestScreenLogic)active.GetScreen().Logic;
                var statusFrom = new HashSet<int>();
                logic.StatusReceived += (s, address, msg) => { lock (statusFrom) statusFrom.Add(address); };
                // Waits until status messages have come from the front, center and rear addresses,
                // and from no other address.
                Assert.True(DemoServerTests.WaitUntil(() => { lock (statusFrom) return statusFrom.SetEquals(new[] { 0x2F, 0x16, 0x15 }); }));

                // The screen shows what the controllers report: Set mode Diagnostic is seen in the front controller's status.
                var screen = (TestScreen)active.GetScreen();
                // Finds the single line of the "Received" box that starts with the front
                // controller's prefix; null while no such line exists, and SingleOrDefault throws
                // if there are several.
                Func<string> frontStatus = () => OnWindow(() => screen.GetControl<TextBox>("Received").Lines.SingleOrDefault(l => l.StartsWith("StatusMessage from 0x2F: ")));
                // Compared with true so that a null line counts as not yet received.
                Assert.True(DemoServerTests.WaitUntil(() => frontStatus()?.Contains("SysMode = Normal") == true));
                OnWindow(() =>
                {
                    // The first combo box in the screen's flow panels is set to Diagnostic before
                    // "Set mode" is clicked, all within one call on the window thread.
                    screen.Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<ComboBox>()).First().SelectedItem = SSCmd1Message.SystemMode.Diagnostic;
                    screen.Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<Button>()).Single(b => b.Text == "Set mode").PerformClick();
                    return 0;
                });
                // The failure message is the front controller's last status line.
                Assert.True(DemoServerTests.WaitUntil(() => frontStatus().Contains("SysMode = Diagnostic")), frontStatus());

                // Deselecting removes the active screen.
                Seldelio.DeselectSystem();
                Assert.Null(Seldelio.ScreenManager.GetActiveScreenRef());
            }
            finally
            {
                Disconnect(server);
            }
        }

        [Fact]
        public void EngineeringModeStaysClosedWithoutTheKeyOfTheSeed()
        {
            // With seed 0 the number 12345 is not accepted, so both the check and the enable call
            // return false and engineering mode stays off.
            Assert.False(Seldelio.CheckEngPassword(12345, 0));
            Assert.False(Seldelio.SetEngModeEnabled(true, 12345, 0));
            Assert.False(Seldelio.EngModeEnabled);
        }

        [Fact]
        public void FeatureLockKeepsItsFieldsForTheNextInstance()
        {
            // LastSeed and SeedExpiration persist, so a new instance reads what the previous one
            // set; the old values are saved here and restored in finally, leaving the stored state
            // as it was.
            var featureLock = new SeldelioFeatureLock();
            var lastSeed = featureLock.LastSeed;
            var lastExpiration = featureLock.SeedExpiration;
            var expiration = new DateTime(2030, 1, 2, 3, 4, 5);
            try
            {
                featureLock.LastSeed = 4711;
                featureLock.SeedExpiration = expiration;

                var next = new SeldelioFeatureLock();
                Assert.Equal(4711, next.LastSeed);
                Assert.Equal(expiration, next.SeedExpiration);
            }
            finally
            {
                featureLock.LastSeed = lastSeed;
                featureLock.SeedExpiration = lastExpiration;
            }
        }

        /// <summary>
        /// The window is looked up by name on each access.
        /// </summary>
        internal static AppMainWindow MainWindow => (AppMainWindow)AppWindow.Windows["AppMainWindow"];

        internal static T OnWindow<T>(Func<T> get)
        {
            // Invoke runs the function on the window's thread and blocks until it returns; the
            // object result is cast back to T.
            return (T)MainWindow.Invoke(get);
        }

        private static ComboBox[] EndPointAndSpeedLists()
        {
            // Order follows the flow panels and their controls, which EndPointAndSpeedLists'
            // callers rely on.
            return MainWindow.Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<ComboBox>()).ToArray();
        }

        private static ListBox SystemsList()
        {
            // The main window must hold exactly one ListBox in its flow panels.
            return MainWindow.Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<ListBox>()).Single();
        }

        /// <summary>
        /// Connects to the named demo endpoint; returns the DemoServer process that serves it.
        /// </summary>
        internal static Process Connect(string demo)
        {
            // Single fails unless exactly one network endpoint has this demo name as its
            // connection string.
            var endPoint = Seldelio.FindAvailableEndPoints(new List<Type>() { typeof(NetworkEndPoint) })
                                   .Single(e => e.ConnectionString == demo);
            Seldelio.Connect(endPoint, SeldelioApp.ConnectionSpeed.Speed250, false);
            Assert.Equal(SeldelioApp.AdapterConnectionState.Connected, Seldelio.AdapterState);
            // The server's process id comes from SimServer's config for the demo; GetProcessById
            // throws if no such process is running.
            return Process.GetProcessById(SimServer.GetServerConfig(demo).ProcessId);
        }

        internal static void WaitForSystem(SystemType system)
        {
            // On timeout the message names the system that was never detected.
            Assert.True(DemoServerTests.WaitUntil(() => Seldelio.DetectedSystems.Contains(system)), system.Name + " not detected.");
        }

        internal static void Disconnect(Process server)
        {
            Seldelio.Disconnect();
            // The demo server must end within WAIT_MS after the disconnect, otherwise the test
            // fails.
            Assert.True(server.WaitForExit(WAIT_MS));
        }
    }
}

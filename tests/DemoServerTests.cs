/*
 * Starts the built DemoServer as a child process and speaks J1939 to its demo apps over an RP1210
 * link, checking DM1 broadcasts, ECU id answers, a config window and that the server ends with its
 * client. DemoConnection registers the server with SimServer, connects to the NetworkEndPoint
 * named after the app, and keeps the server's Process so that disposal can first disconnect and
 * then wait for the exit. One test skips the process, loads the DemoServer assembly by reflection
 * and feeds a generic app one packet. X11 lists top-level window names through libX11, and
 * WaitUntil polls a condition until WAIT_MS runs out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using PRIVIVAN.AlbeRix.ComLinks.RP1210;
using PRIVIVAN.AlbeRix.EndPoints;
using PRIVIVAN.AlbeRix.EndPoints.RP1210;
using PRIVIVAN.AlbeRix.Simulation;
using PRIVIVAN.AlbeRix.Simulation.Network;
using PRIVIVAN.SeldeNo.DemoServer.Messages;
using Xunit;

namespace Tests
{
    // The built DemoServer, launched the way a client process launches it (SimServer through a
    // NetworkEndPoint under an RP1210 link). Every DemoServer listens on 127.0.0.1:6006, so these tests
    // stay in one collection with the SeldeNo tests, whose demo endpoints start it too; the J1939
    // engine needs App.Instance. Run under Xvfb (xvfb-run -a dotnet test).
    [Collection("App")]
    public class DemoServerTests
    {
        /// <summary>
        /// The ceiling for every wait here: a first broadcast, a server exit and each WaitUntil.
        /// </summary>
        private const int WAIT_MS = 20000;
        /// <summary>
        /// The J1939 DM1 PGN, which each controller must broadcast.
        /// </summary>
        private const int DM1 = 0xFECA;
        /// <summary>
        /// The J1939 ECU identification PGN, requested from each controller.
        /// </summary>
        private const int ECU_ID = 0xFDC5;
        /// <summary>
        /// The PGN the CTIS tests wait for as a sign that the app is up.
        /// </summary>
        private const int CTIS_STATUS = 0xFF00;

        // The build of this checkout: tests/bin/<configuration>/net48 -> 006_DemoServer/bin/<configuration>/net48.
        private static readonly string DemoServerExe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "..", "006_DemoServer", "bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48", "DemoServer.exe"));

        /// <summary>
        /// Each row names an app followed by the source addresses of its controllers; the trailing
        /// values are collected into the params array.
        /// </summary>
        [Theory]
        [InlineData("IxveNoServerCTIS", 0x33, 0x99)]
        [InlineData("CTIS_4_Channel", 0x33)]
        [InlineData("CTIS_AG_4_Channel", 0x33)]
        [InlineData("CTIS_6_Channel", 0x33, 0x99)]
        [InlineData("CTIS_8_Channel", 0x33, 0x99)]
        [InlineData("CTIS_6_Channel_Unknown", 0x33, 0x99)]
        [InlineData("CTIS_6_Channel_Bootloader", 0x33, 0x99)]
        [InlineData("Bootloader", 0x33)]
        [InlineData("BUS_2_Controller", 0x2F, 0x15)]
        [InlineData("BUS_3_Controller", 0x2F, 0x16, 0x15)]
        [InlineData("BUS_CTIS", 0x2F, 0x15, 0x33)]
        public void AppIsLoadedForItsClientAndItsControllersBroadcastAndAnswerRequests(string app, params int[] addresses)
        {
            // Disposal disconnects the link and asserts that the server process exits.
            using (var demo = new DemoConnection(app))
            {
                // The foreach casts each int explicitly to byte, so the comparisons below are
                // against the one-byte address.
                foreach (byte address in addresses)
                {
                    // A DM1 from this address proves that this controller broadcasts, not just
                    // some other controller.
                    Assert.NotNull(demo.Engine.WaitPGN(DM1, WAIT_MS, p => p.SourceAddress == address));
                    // The request goes to this one address, so only this controller should answer
                    // it.
                    var ecuId = demo.Engine.Request(ECU_ID, destination: address);
                    Assert.Equal(address, ecuId.SourceAddress);
                    Assert.True(ecuId.Data.Length > 8, "ECU id over the transport protocol");
                }
            }
        }

        [Fact]
        public void ARequestRightAfterConnectIsAnswered()
        {
            using (var demo = new DemoConnection("CTIS_6_Channel"))
            {
                // There is no wait for a broadcast first and the timeout is 5 s rather than
                // WAIT_MS, so the server must be able to answer straight after the link connects.
                Assert.Equal(0x33, demo.Engine.Request(ECU_ID, true, 0x33, 5000).SourceAddress);
            }
        }

        // What no demo app's XML holds, run on the DemoServer's own classes (loaded from its build): a bit item past
        // the bytes before it, a set of two byte runs and a byte item from a variable.
        [Fact]
        public void AnAppOfItsOwnXmlLoadsItsDataAndRunsItsSetAndCopyOps()
        {
            // Bits starts as three bytes with bit 1 of byte 2 set, { 0, 0, 2 }; Set starts as FF
            // FF FF FF; a 0xEF33 packet runs both ops.
            const string xml = @"<demoapp name=""T""><democontrollers><democontroller name=""C"" sourceAddress=""0x33"">
                <pgns><pgn name=""Bits"" pgn=""0xFF00""><data><bit byteOffset=""2"" bitPosition=""1"" bitLength=""1"" data=""1""/></data></pgn>
                  <pgn name=""Set"" pgn=""0xFF01"" data=""0xFF,0xFF,0xFF,0xFF""/></pgns>
                <timers><timer name=""Idle"" period=""100""/></timers>
                <pgnresponses><pgnresponse pgn=""0xEF33""><ops>
                  <set target=""0xFF01"" bytelength=""4""><data source=""${response.Data}""><bytes byteOffset=""0"" targetByteOffset=""0"" count=""1""/><bytes byteOffset=""1"" targetByteOffset=""2"" count=""1""/></data></set>
                  <copy target=""0xFF00""><data source=""${response.SourceAddress}""><byte targetByteOffset=""0""/></data></copy>
                </ops></pgnresponse></pgnresponses></democontroller></democontrollers></demoapp>";
            // NonPublic is included so the app's non-public constructor, members and properties
            // can be reached.
            const System.Reflection.BindingFlags ALL = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            // Loads the DemoServer executable into this test process as an assembly, with no
            // server started.
            var demoServer = System.Reflection.Assembly.LoadFrom(DemoServerExe);
            // DemoData.Load is static, hence the null target; it takes the XML and the app name
            // "T".
            var data = demoServer.GetType("DemoServer.Data.DemoData").GetMethod("Load").Invoke(null, new object[] { xml, "T" });
            // The constructor is found with the ALL flags and given the app name and the loaded
            // data.
            var app = Activator.CreateInstance(demoServer.GetType("DemoServer.Apps.DemoAppGeneric"), ALL, null, new[] { "T", data }, null);
            object Call(string method, params object[] args) => app.GetType().GetMethod(method, ALL).Invoke(app, args);
            object Get(object o, string property) => o.GetType().GetProperty(property, ALL).GetValue(o);
            try
            {
                // Controllers is keyed by source address, so 0x33 picks the only controller
                // defined in the XML.
                var controller = ((System.Collections.IDictionary)Get(app, "Controllers"))[0x33];
                // 0xEF33 matches the pgnresponse; source 0x21 and data 1..8 are what the set and
                // copy ops read.
                Call("OnPacketReceived", controller, new J1939Packet { PGN = 0xEF33, SourceAddress = 0x21, Data = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 } });
                // Follows GetPgnRef for a PGN, then its Data, then Value, to the PGN's current
                // bytes.
                byte[] Bytes(int pgn) => (byte[])Get(Get(Call("GetPgnRef", controller, pgn), "Data"), "Value");
                // The copy puts the source address 0x21 into byte 0, and byte 2 keeps the bit
                // item's 2.
                Assert.Equal(new byte[] { 0x21, 0, 2 }, Bytes(0xFF00));
                // The set takes data byte 0 (1) into target byte 0 and data byte 1 (2) into target
                // byte 2; the bytes it does not copy read as 0, not as their earlier 0xFF.
                Assert.Equal(new byte[] { 1, 0, 2, 0 }, Bytes(0xFF01));
            }
            finally
            {
                // In finally, so the app is shut down even when an assertion throws.
                Call("Shutdown");
            }
        }

        [Fact]
        public void ShowConfigMessageOpensTheConfigFormOfTheLoadedApp()
        {
            using (var demo = new DemoConnection("CTIS_6_Channel"))
            {
                // Waiting for a status broadcast means the app is loaded before any window is
                // checked; the result is not asserted.
                demo.Engine.WaitPGN(CTIS_STATUS, WAIT_MS);
                // With no window of that name yet, any later one can only come from the message
                // below.
                Assert.DoesNotContain("CTIS_6_Channel", X11.TopLevelWindowNames());

                // The message goes to the server registered under the app's name and names the
                // config to show.
                SimServer.SendMessage("CTIS_6_Channel", new ShowConfigMessage { ConfigName = "CTIS_6_Channel" });
                // The form may take a while to appear, so this polls rather than checking once.
                Assert.True(WaitUntil(() => X11.TopLevelWindowNames().Contains("CTIS_6_Channel")), "no ConfigForm window");
            }
        }

        [Fact]
        public void AProcessOfItsOwnLoadsTwoCtisAppsAndItsDemoServerEndsWithIt()
        {
            // The probe runs as a process of its own and is handed the DemoServer path;
            // privateTempFolder gives it a temp folder of its own.
            var probe = new PlatformTests.Probe("demo=" + DemoServerExe, privateTempFolder: true);
            int serverPid;
            try
            {
                // The probe's lines must come in this order: the first app's status, a disconnect
                // with the server exited, the second app's status and then the server's pid.
                Assert.Equal("STATUS IxveNoServerCTIS FF00 33", probe.WaitFor("STATUS IxveNoServerCTIS", "FAILED"));
                Assert.Equal("DISCONNECTED exited=True", probe.WaitFor("DISCONNECTED", "FAILED"));
                Assert.Equal("STATUS CTIS_6_Channel FF00 33", probe.WaitFor("STATUS CTIS_6_Channel", "FAILED"));
                // The pid is the second space-separated field of the SERVER line.
                serverPid = int.Parse(probe.WaitFor("SERVER", "FAILED").Split(' ')[1]);
            }
            finally
            {
                // Ends the probe while its link is connected; nothing stops its DemoServer but the parent's end.
                probe.Dispose();
            }
            // After the probe ends, this polls until no running process has the server's pid.
            Assert.True(WaitUntil(() => Process.GetProcesses().All(p => p.Id != serverPid)), "the DemoServer outlived its parent");
        }

        /// <summary>
        /// Checks the condition before any sleep, so one that already holds returns true at once;
        /// otherwise it rechecks every 100 ms and returns false once more than WAIT_MS has elapsed.
        /// </summary>
        internal static bool WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > WAIT_MS)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        // An RP1210 link to a demo app of the DemoServer, as a client process connects it; ends the server on disposal.
        private sealed class DemoConnection : IDisposable
        {
            /// <summary>
            /// One link per connection; it is disconnected in Dispose.
            /// </summary>
            private readonly RP1210ComLink _link = new RP1210ComLink();
            /// <summary>
            /// Kept so Dispose can wait for this server in particular to exit.
            /// </summary>
            private readonly Process _server;

            /// <summary>
            /// The J1939 engine of the connected link, through which the tests send and wait.
            /// </summary>
            public J1939Engine Engine { get; }

            public DemoConnection(string app)
            {
                // Registers the app under its own name, with the DemoServer build as the server
                // path and RP1210 wrapping for transmitted data.
                SimServer.AddServer(app, new ServerConfigNetwork { Name = app, ServerPath = DemoServerExe, TransmissionWrapper = RP1210EndPoint.WrapData });
                // Single throws unless exactly one discovered network endpoint has the app's name
                // as its connection string.
                _link.Connect(EndPoint.Discover(new List<Type> { typeof(NetworkEndPoint) }).Single(e => e.ConnectionString == app));
                // Looks up the process by the id SimServer recorded for the app once the link is
                // connected.
                _server = Process.GetProcessById(SimServer.GetServerConfig(app).ProcessId);
                Engine = _link.GetProtocolEngine<J1939Engine>();
            }

            public void Dispose()
            {
                // Disconnects before waiting, because the test expects the server to end once its
                // link goes away.
                _link.Disconnect();
                Assert.True(_server.WaitForExit(WAIT_MS), "the DemoServer did not end");
            }
        }

        // The names of the top-level windows on the X display the tests run on (the DemoServer's forms are there).
        private static class X11
        {
            /// <summary>
            /// The sonamed Xlib library, resolved by the loader at the first call.
            /// </summary>
            private const string LIB = "libX11.so.6";

            [DllImport(LIB)] private static extern IntPtr XOpenDisplay(IntPtr name);
            [DllImport(LIB)] private static extern IntPtr XDefaultRootWindow(IntPtr display);
            [DllImport(LIB)] private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out uint count);
            [DllImport(LIB)] private static extern int XFetchName(IntPtr display, IntPtr window, out IntPtr name);
            [DllImport(LIB)] private static extern int XFree(IntPtr data);
            [DllImport(LIB)] private static extern int XCloseDisplay(IntPtr display);

            public static List<string> TopLevelWindowNames()
            {
                var names = new List<string>();
                // A null name makes Xlib open the display named by the DISPLAY variable.
                var display = XOpenDisplay(IntPtr.Zero);
                try
                {
                    // The root window's children are the top-level windows; children points to an
                    // array of count window ids.
                    XQueryTree(display, XDefaultRootWindow(display), out _, out _, out var children, out var count);
                    for (var i = 0; i < count; i++)
                    {
                        // Each id is read as one pointer-sized value; a nonzero return with a
                        // non-null name means the window has a name.
                        if (XFetchName(display, Marshal.ReadIntPtr(children, i * IntPtr.Size), out var name) != 0 && name != IntPtr.Zero)
                        {
                            names.Add(Marshal.PtrToStringAnsi(name));
                            // XFetchName allocates the name, so it is freed once it has been
                            // copied into a managed string.
                            XFree(name);
                        }
                    }
                    // The children array is freed once, after the loop.
                    if (children != IntPtr.Zero) XFree(children);
                }
                finally
                {
                    // In finally, so the display connection is closed even when the query or
                    // marshalling throws.
                    XCloseDisplay(display);
                }
                return names;
            }
        }
    }
}

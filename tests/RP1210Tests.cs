/*
 * Runs J1939 traffic between RP1210 links on the virtual bus that the stubs adapter provides. Each
 * BusNode connects its own link and J1939Engine at a chosen source address, so two nodes in one
 * process act as an ECU and a tool. The tests cover discovery, a request and its answer, and
 * multi-packet reassembly by BAM and RTS/CTS, both in the engine and in the adapter. A last test
 * checks that SeldelioApp connects through the same adapter and detects a CTIS system. Each node
 * is disconnected when its test ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.API.RP1210;
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using PRIVIVAN.AlbeRix.ComEngine.J1939.Services;
using PRIVIVAN.AlbeRix.ComLinks.RP1210;
using PRIVIVAN.AlbeRix.EndPoints;
using PRIVIVAN.AlbeRix.EndPoints.RP1210;
using PRIVIVAN.SeldeNo;
using Xunit;
using EndPoint = PRIVIVAN.AlbeRix.EndPoints.EndPoint;

namespace Tests
{
    /// <summary>
    /// A node on the virtual vehicle bus through the RP1210 stand-in (stubs/, README "Stand-ins"): an
    /// RP1210ComLink to the discovered adapter and a J1939Engine on it.
    /// </summary>
    internal sealed class BusNode : IDisposable
    {
        /// <summary>
        /// Four levels up from the test output folder; this depends on the build placing the
        /// binaries that deep below the repository root.
        /// </summary>
        private static readonly string Stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs");

        public RP1210ComLink Link { get; } = new RP1210ComLink();
        public J1939Engine Engine { get; }

        /// <summary>
        /// The engine exists only once the link is connected, so Connect must come before
        /// GetProtocolEngine.
        /// </summary>
        public BusNode(byte address)
        {
            Link.Connect(Discover());
            Engine = Link.GetProtocolEngine<J1939Engine>();
            Engine.SourceAddress = address;
        }

        /// <summary>
        /// The adapter as the README's settings give it: windir names the INI folder. The loader reads
        /// LD_LIBRARY_PATH only at the start of a process, so the library is loaded once by its path; the
        /// bare name in the INI (its soname) then finds it.
        /// </summary>
        public static RP1210EndPointInfo Discover()
        {
            Environment.SetEnvironmentVariable("windir", Path.Combine(Stubs, "rp1210"));
            App.Instance.Platform.LoadLibrary(Path.Combine(Stubs, "bin/librp1210.so"));
            // Single throws unless exactly one RP1210 end point is discovered.
            var info = EndPoint.Discover(new List<Type> { typeof(RP1210EndPoint) }).OfType<RP1210EndPointInfo>().Single();
            // Protocol and speed are set on the info before Connect uses it; SeldelioApp later
            // sets its own speed ("500" in the last test).
            info.Protocol = RP1210API.Protocol.J1939;
            info.ProtocolSpeed = "250";
            return info;
        }

        public void Dispose()
        {
            Link.Disconnect();
        }
    }

    [Collection("App")]
    public class RP1210Tests
    {
        private const int Wait = 5000;

        [Fact]
        public void EndPointDiscover_ListsTheStandInsJ1939Device()
        {
            var info = BusNode.Discover();

            Assert.Equal("1", info.ConnectionString);
            Assert.Equal("librp1210.so", info.Vendor.ApiImplementationName);
            Assert.Equal("J1939", info.Vendor.SupportedProtocols.Single().ProtocolString);
        }

        [Fact]
        public void J1939_RequestOverTheBus_IsAnswered()
        {
            using (var ecu = new BusNode(0x33))
            using (var tool = new BusNode(0xF9))
            {
                ecu.Engine.PacketReceived += (s, e) =>
                {
                    // PF 0xEA is J1939's request; Pgn.ToInt reads the requested PGN from the first
                    // data bytes, so the ECU answers only a request for 0xFF0B.
                    if (e.Packet.Pf == 0xEA && Pgn.ToInt(e.Packet.Data, 0) == 0xFF0B)
                        ecu.Engine.Send(new J1939Packet(0x33, 0xFF0B, new byte[] { 0, 0, 3, 0, 0, 0, 0, 0 }));
                };

                var answer = tool.Engine.Request(0xFF0B, true, 0x33, Wait);

                Assert.Equal(0x33, answer.SourceAddress);
                Assert.Equal(new byte[] { 0, 0, 3, 0, 0, 0, 0, 0 }, answer.Data);
            }
        }

        [Theory]
        [InlineData(0xFF, 20)]     // broadcast: BAM
        [InlineData(0xF9, 20)]     // to the tool: RTS/CTS
        [InlineData(0xF9, 1785)]   // the transport's longest, by RTS/CTS: 255 packets after one CTS
        public void J1939_MessageOverTheBus_IsReassembled(int destination, int length)
        {
            // Byte values wrap at 256 (i = 256 gives 0), so an ordered but varied pattern fills
            // all 1785 bytes and shows any misplaced packet.
            var message = Enumerable.Range(1, length).Select(i => (byte)i).ToArray();
            using (var ecu = new BusNode(0x33))
            using (var tool = new BusNode(0xF9))
            {
                J1939Packet received = null;
                var got = new ManualResetEventSlim();
                tool.Engine.PacketReceived += (s, e) =>
                {
                    // Only PGN 0xFEEB is kept, so the transport's own control traffic does not set
                    // the event.
                    if (e.Packet.PGN == 0xFEEB) { received = e.Packet; got.Set(); }
                };

                // Destination 0xFF selects the broadcast path; 0xF9 is the tool node's own
                // address, so the engine opens a connection-mode session with it.
                ecu.Engine.Send(new J1939Packet(0x33, 0xFEEB, message), destination);

                Assert.True(got.Wait(Wait));
                Assert.Equal(message, received.Data);
            }
        }

        [Fact]
        public void J1939_BroadcastReassembledByTheAdapter_IsReadWhole()
        {
            var message = Enumerable.Range(1, 1785).Select(i => (byte)i).ToArray();
            var info = BusNode.Discover();
            // Only the tool's link has the adapter reassemble; the ECU still sends through a
            // normal BusNode engine.
            info.HardwareHandlesTransport = true;
            var tool = new RP1210ComLink();
            tool.Connect(info);
            using (var ecu = new BusNode(0x33))
            {
                try
                {
                    J1939Packet received = null;
                    var got = new ManualResetEventSlim();
                    tool.GetProtocolEngine<J1939Engine>().PacketReceived += (s, e) =>
                    {
                        if (e.Packet.PGN == 0xFEEB) { received = e.Packet; got.Set(); }
                    };

                    ecu.Engine.Send(new J1939Packet(0x33, 0xFEEB, message), 0xFF);

                    Assert.True(got.Wait(Wait));
                    Assert.Equal(message, received.Data);
                }
                finally
                {
                    // The tool is a bare link rather than a BusNode, so it needs its own
                    // Disconnect.
                    tool.Disconnect();
                }
            }
        }

        [Fact]
        public void SeldeNo_ConnectsToTheAdapterAtTheChosenSpeed_AndDetectsACtisControllerOnTheBus()
        {
            var seldelio = SeldelioApp.Instance;
            // Called only so that windir is set and the library is loaded, which lets
            // FindAvailableEndPoints find the adapter.
            BusNode.Discover();
            var adapter = seldelio.FindAvailableEndPoints(new List<Type> { typeof(RP1210EndPoint), typeof(NetworkEndPoint) })
                                  .OfType<RP1210EndPointInfo>().Single();
            using (var ctis = new BusNode(0x33))
            {
                var heard = new ManualResetEventSlim();
                // Set by any packet from source address 0xF9, showing that the app is on the bus.
                ctis.Engine.PacketReceived += (s, e) => { if (e.Packet.SourceAddress == 0xF9) heard.Set(); };
                seldelio.Connect(adapter, SeldelioApp.ConnectionSpeed.Speed500, false);
                try
                {
                    Assert.Equal(SeldelioApp.AdapterConnectionState.Connected, seldelio.AdapterState);
                    // Connect with Speed500 rewrote the speed on the same info object that
                    // FindAvailableEndPoints returned.
                    Assert.Equal("500", adapter.ProtocolSpeed);
                    // broadcasts as CTIS_6_Channel's rear controller: Configuration1 and StatusMessage1 (ECU id 6)
                    Assert.True(DemoServerTests.WaitUntil(() =>
                    {
                        // Sent again on every poll until detection, since the app may not yet be
                        // listening when the first frames go out.
                        ctis.Engine.Send(new J1939Packet(0x33, 0xFF0A, new byte[] { 0x34, 0, 0xFF, 0xA0, 0x5A, 0xFF, 0xFF, 0xFF }));
                        ctis.Engine.Send(new J1939Packet(0x33, 0xFF00, new byte[] { 0x23, 0x10, 0, 0, 1, 0x78, 0x60, 0 }));
                        return seldelio.DetectedSystems.Contains(SeldelioApp.SystemTypeCTIS);
                    }));
                    Assert.True(heard.Wait(Wait));
                }
                finally
                {
                    seldelio.Disconnect();
                }
            }
        }
    }
}

/*
 * Tests the communication stack over loopback TCP: NetworkServer and NetworkClient ids and bytes,
 * endpoint disconnect on a reset, J1939 request and multi-packet transport, endpoint discovery and
 * parameter parsing, ID and DM1 message parsing, DataRequester subscriptions, and controller
 * discovery and timeout. J1939Pair builds a tool engine and an ECU engine at either end of one
 * connection, and most J1939 tests create a fresh pair. The tests join the "App" collection so
 * that App.Instance exists and they do not run in parallel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.ComEngine;
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using PRIVIVAN.AlbeRix.ComEngine.J1939.Messages;
using PRIVIVAN.AlbeRix.ComEngine.J1939.Services;
using PRIVIVAN.AlbeRix.ComLinks.RP1210;
using PRIVIVAN.AlbeRix.Controllers;
using PRIVIVAN.AlbeRix.Controllers.DataRequester;
using PRIVIVAN.AlbeRix.Data.AppDatabase;
using PRIVIVAN.AlbeRix.EndPoints;
using PRIVIVAN.AlbeRix.EndPoints.RP1210;
using PRIVIVAN.AlbeRix.Net;
using PRIVIVAN.AlbeRix.Simulation;
using PRIVIVAN.AlbeRix.Simulation.Network;
using Xunit;
using EndPoint = PRIVIVAN.AlbeRix.EndPoints.EndPoint;

namespace Tests
{
    /// <summary>
    /// A tool and an ECU joined as the demo server joins its clients: a NetworkServer/NetworkClient
    /// pair on loopback, an RP1210ComLink over a NetworkEndPoint on each end, a J1939Engine on each link.
    /// The ECU link connects first, so the tool link is the one Controller monitors.
    /// </summary>
    internal sealed class J1939Pair : IDisposable
    {
        /// <summary>
        /// Only the ECU engine's address is set; the tool engine keeps its default.
        /// </summary>
        public const byte EcuAddress = 0x33;

        public NetworkServer Server { get; } = new NetworkServer();
        public NetworkClient Client { get; } = new NetworkClient();
        public NetworkClient ServerSide { get; private set; }
        public RP1210ComLink EcuLink { get; }
        public RP1210ComLink ToolLink { get; }
        public J1939Engine Ecu { get; }
        public J1939Engine Tool { get; }

        public J1939Pair()
        {
            // Subscribed before Start so the server's end of the connection is captured. The first
            // test checks that Connected fires before Connect returns, which is what lets the
            // constructor use ServerSide straight away.
            Server.ClientEventReceived += (c, e) =>
            {
                if (e.Event == NetworkServer.ClientEvent.EventType.Connected) ServerSide = c;
            };
            // Port 0 lets the system pick a free port, read back through Server.Port.
            Server.Start(IPAddress.Loopback, 0);
            Client.Connect(IPAddress.Loopback, Server.Port);

            EcuLink = Connect(ServerSide);
            ToolLink = Connect(Client);
            Ecu = EcuLink.GetProtocolEngine<J1939Engine>();
            Ecu.SourceAddress = EcuAddress;
            Tool = ToolLink.GetProtocolEngine<J1939Engine>();
        }

        /// <summary>
        /// Each link sends with RP1210EndPoint.WrapData, the same wrapper the sim server in the
        /// discovery test uses.
        /// </summary>
        private static RP1210ComLink Connect(NetworkClient client)
        {
            var link = new RP1210ComLink();
            link.Connect(new NetworkEndPointInfo
            {
                Client = client,
                TransmissionWrapper = RP1210EndPoint.WrapData,
                Description = "loopback"
            });
            return link;
        }

        /// <summary>
        /// Links are disconnected before the socket client, and the server is stopped last.
        /// </summary>
        public void Dispose()
        {
            ToolLink.Disconnect();
            EcuLink.Disconnect();
            Client.Disconnect();
            Server.Stop();
        }
    }

    [Collection("App")]
    public class CommsTests
    {
        /// <summary>
        /// Milliseconds for every wait in these tests.
        /// </summary>
        private const int Wait = 5000;

        /// <summary>
        /// The bytes 1 to 20: more than fit in one 8-byte CAN frame, so J1939 must split and
        /// reassemble them.
        /// </summary>
        private static readonly byte[] Twenty = Enumerable.Range(1, 20).Select(i => (byte)i).ToArray();

        [Fact]
        public void NetworkClient_BothEndsShareTheId_BytesPassUnchanged_AndTheServerSeesTheDisconnect()
        {
            var server = new NetworkServer();
            NetworkClient serverSide = null;
            var events = new List<NetworkServer.ClientEvent.EventType>();
            var gone = new ManualResetEventSlim();
            // Records every event and keeps the last client, so the test can check both the order
            // of events and the server's end of the connection.
            server.ClientEventReceived += (c, e) =>
            {
                serverSide = c;
                lock (events) events.Add(e.Event);
                if (e.Event == NetworkServer.ClientEvent.EventType.Disconnected) gone.Set();
            };
            var client = new NetworkClient();
            try
            {
                server.Start(IPAddress.Loopback, 0);
                client.Connect(IPAddress.Loopback, server.Port);
                Assert.NotNull(serverSide);   // registered before Connect returned
                // The server's end and the client carry the same id.
                Assert.Equal(serverSide.Id, client.Id);

                var received = new List<byte>();
                var got = new ManualResetEventSlim();
                // Data can arrive in several chunks, so bytes are collected until all six are in.
                serverSide.DataReceived += (c, d) => { lock (received) { received.AddRange(d.Data); if (received.Count >= 6) got.Set(); } };
                // Values such as 0x00 and 0xFF must come out exactly as sent.
                client.Send(new byte[] { 0, 1, 0xFF, 0x10, 0x13, 0x00 });
                Assert.True(got.Wait(Wait));
                Assert.Equal(new byte[] { 0, 1, 0xFF, 0x10, 0x13, 0x00 }, received);

                client.Disconnect();
                Assert.True(gone.Wait(Wait));
                // Exactly one Connected and then one Disconnected; any extra event fails the test.
                Assert.Equal(new List<NetworkServer.ClientEvent.EventType> { NetworkServer.ClientEvent.EventType.Connected, NetworkServer.ClientEvent.EventType.Disconnected }, events);
            }
            finally
            {
                client.Disconnect();
                server.Stop();
            }
        }

        [Fact]
        public void NetworkEndPoint_IsDisconnected_WhenTheOtherEndResetsTheConnection()
        {
            // A raw TcpListener instead of NetworkServer, so the test controls how the other end
            // closes.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            var client = new NetworkClient();
            var endPoint = new NetworkEndPoint();
            try
            {
                listener.Start();
                var accepted = Task.Run(() =>
                {
                    var c = listener.AcceptTcpClient();
                    c.GetStream().Write(new byte[4], 0, 4);   // the id, as NetworkServer sends it
                    return c;
                });
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                endPoint.Connect(new NetworkEndPointInfo { Client = client, Description = "loopback" });

                // Linger on with a zero timeout makes Close send a TCP reset instead of a normal
                // close.
                accepted.Result.Client.LingerState = new LingerOption(true, 0);
                accepted.Result.Client.Close();   // a reset: the client's read fails (an error), then it is closed

                // Polls until the state changes or Wait ends; on failure the message shows the
                // state reached.
                Assert.True(SpinWait.SpinUntil(() => endPoint.State == EndPointState.Disconnected, Wait), endPoint.State.ToString());
            }
            finally
            {
                endPoint.Disconnect();
                client.Disconnect();
                listener.Stop();
            }
        }

        [Fact]
        public void J1939_RequestOverTheNetworkLink_IsAnswered()
        {
            using (var pair = new J1939Pair())
            {
                pair.Ecu.PacketReceived += (s, e) =>
                {
                    // Pf 0xEA is the J1939 request, whose first data bytes carry the requested
                    // PGN; the ECU answers only a request for 0xFF0B.
                    if (e.Packet.Pf == 0xEA && Pgn.ToInt(e.Packet.Data, 0) == 0xFF0B)
                        pair.Ecu.Send(new J1939Packet(J1939Pair.EcuAddress, 0xFF0B, new byte[] { 0, 0, 3, 0, 0, 0, 0, 0 }));
                };

                var answer = pair.Tool.Request(0xFF0B, true, J1939Pair.EcuAddress, Wait);

                Assert.Equal(J1939Pair.EcuAddress, answer.SourceAddress);
                Assert.Equal(0xFF0B, answer.PGN);
                Assert.Equal(new byte[] { 0, 0, 3, 0, 0, 0, 0, 0 }, answer.Data);
            }
        }

        [Theory]
        [InlineData(0xFF)]   // broadcast: BAM
        [InlineData(0xF9)]   // to the tool: RTS/CTS
        public void J1939_TwentyByteMessage_IsReassembled(int destination)
        {
            using (var pair = new J1939Pair())
            {
                J1939Packet received = null;
                var got = new ManualResetEventSlim();
                pair.Tool.PacketReceived += (s, e) =>
                {
                    // Filtering on the PGN ignores any other traffic the tool receives.
                    if (e.Packet.PGN == 0xFEEB) { received = e.Packet; got.Set(); }
                };

                // Sent with an explicit destination, which decides broadcast or connection-mode
                // transport.
                pair.Ecu.Send(new J1939Packet(J1939Pair.EcuAddress, 0xFEEB, Twenty), destination);

                Assert.True(got.Wait(Wait));
                Assert.Equal(J1939Pair.EcuAddress, received.SourceAddress);
                Assert.Equal(Twenty, received.Data);
            }
        }

        [Fact]
        public void EndPointDiscover_ListsTheNetworkEndPointOfEachSimServer()
        {
            // Registers a sim server at loopback port 6006 so that Discover has one to find.
            SimServer.AddServer("Demo: comms", new ServerConfigNetwork
            {
                Name = "Demo: comms", Description = "Demo: comms test", ServerAddress = IPAddress.Loopback, ServerPort = 6006,
                TransmissionWrapper = RP1210EndPoint.WrapData
            });

            // The info's ConnectionString equals the server's name; Single fails if two infos
            // share it.
            var found = EndPoint.Discover(new List<Type> { typeof(NetworkEndPoint) })
                .OfType<NetworkEndPointInfo>().Single(i => i.ConnectionString == "Demo: comms");

            Assert.Equal("Demo: comms test", found.Description);
            Assert.Equal(6006, found.Port);
            Assert.False(found.HardwareHandlesTransport);
        }

        [Fact]
        public void EndPointInfo_FromParameters_SetsTheNamedPropertiesThroughTheirConverters()
        {
            // The lower-case "connectionstring" still sets ConnectionString, so keys are matched
            // ignoring case. "Unknown" is ignored without error, and Description stays null.
            var info = (RP1210EndPointInfo)new RP1210EndPoint().GetEndPointInfo(
                new Dictionary<string, string> { { "connectionstring", "2" }, { "Protocol", "J1939" }, { "Unknown", "x" } });

            Assert.Equal("2", info.ConnectionString);
            Assert.Equal(PRIVIVAN.AlbeRix.API.RP1210.RP1210API.Protocol.J1939, info.Protocol);
            Assert.Null(info.Description);
        }

        /// <summary>
        /// Result type for WaitResponse; the packet handler reads it through p.GetParam("Result").
        /// </summary>
        public class ComponentIdResult
        {
            public PGNFEEB_ComponentId Id { get; set; }
        }

        [Fact]
        public void WaitResponse_RequestsAComponentId_AnsweredByRtsCts_AsCtisControllerDoes()
        {
            using (var pair = new J1939Pair())
            {
                // The 39-byte answer is sent to 0xF9 rather than broadcast, so it goes through
                // RTS/CTS.
                pair.Ecu.PacketReceived += (s, e) =>
                {
                    if (e.Packet.Pf == 0xEA && Pgn.ToInt(e.Packet.Data, 0) == 0xFEEB)
                        pair.Ecu.Send(new J1939Packet(J1939Pair.EcuAddress, 0xFEEB, Encoding.ASCII.GetBytes("MAKE*MODEL*CompSerialNumber*PDNAssembly")), 0xF9);
                };

                // The first lambda runs the exchange: it enables PGN 0xFEEB, sends the request,
                // and waits on p. The state becomes Timeout if Wait ends first and Done otherwise.
                // The second lambda parses each 0xFEEB packet into the result and releases p.
                var waitable = J1939Utils.WaitResponse<ComponentIdResult>(pair.Tool,
                    p =>
                    {
                        p.EnablePgn(0xFEEB);
                        pair.Tool.Request(0xFEEB, true, J1939Pair.EcuAddress, 0);
                        if (!p.Wait(Wait))
                            p.SetState(J1939Utils.WaitParams.OpState.Timeout);
                        if (p.State != J1939Utils.WaitParams.OpState.Timeout)
                            p.SetState(J1939Utils.WaitParams.OpState.Done);
                    },
                    (packet, p) =>
                    {
                        ((ComponentIdResult)p.GetParam("Result")).Id = PGNFEEB_ComponentId.Parse(packet.Data);
                        p.Set();
                    });

                // Returns the ComponentIdResult filled in by the packet handler.
                var result = waitable.Wait(Wait);
                Assert.Equal("MAKE", result.Id.Make);
                Assert.Equal("CompSerialNumber", result.Id.SerialNumber);
            }
        }

        [Fact]
        public void TroubleCodeCollection_ReadsSpnAndFmi_AndAnEmptyDm1HasNoCodes()
        {
            // After the two lamp bytes 0x04 0xFF, each code is 4 bytes. 0x23 0xF1 0xE5: SPN = 0x23
            // + (0xF1 << 8) + ((0xE5 >> 5) << 16) = 0x7F123, FMI = 0xE5 & 0x1F = 5. 0x64 0x00
            // 0x01: SPN 100, FMI 1. The final 0x01 0x02 are too few for another code.
            var dm1 = new J1939Packet(0x33, (int)J1939Pgn.DM1_ACTIVE_DIAGNOSTIC_TROUBLE_CODES,
                new byte[] { 0x04, 0xFF, 0x23, 0xF1, 0xE5, 0x01, 0x64, 0x00, 0x01, 0x02 });

            var codes = new TroubleCodeCollection(dm1).Select(c => Tuple.Create(c.SPN, c.FMI)).ToList();

            Assert.Equal(new[] { Tuple.Create(0x7F123, 5), Tuple.Create(100, 1) }, codes);
            // 65226 is the DM1 PGN; its code bytes are all zero and the collection yields no codes
            // for them.
            Assert.Empty(new TroubleCodeCollection(new J1939Packet(0x33, 65226, new byte[] { 0, 0xFF, 0, 0, 0, 0, 0xFF, 0xFF })));
        }

        [Fact]
        public void IdMessages_AreSplitIntoTheirStarDelimitedFields()
        {
            // Fields are split on '*', in order.
            var ecuId = PGNFDC5_EcuId.Parse(Encoding.ASCII.GetBytes("PartNumber*HardwareSerial*REAR*EcuType*ManName*HardId"));
            var componentId = PGNFEEB_ComponentId.Parse(Encoding.ASCII.GetBytes("MAKE*MODEL*CompSerialNumber*PDNAssembly"));
            // The software ID starts with a count byte, here 4, and each field ends with '*'.
            var softwareId = PGNFEDA_SoftwareId.Parse(new byte[] { 4 }.Concat(Encoding.ASCII.GetBytes("SOFT_BUILD*SOFT_VARIANT*SOFT_OEM*SOFT_PDN*")).ToArray());

            Assert.Equal(new[] { "PartNumber", "HardwareSerial", "REAR", "EcuType", "ManName", "HardId" },
                new[] { ecuId.EcuPartNumber, ecuId.EcuSerialNumber, ecuId.EcuLocation, ecuId.EcuType, ecuId.EcuManufacturerName, ecuId.EcuHardwareId });
            // The fourth component field is not checked.
            Assert.Equal(new[] { "MAKE", "MODEL", "CompSerialNumber" }, new[] { componentId.Make, componentId.Model, componentId.SerialNumber });
            Assert.Equal(new[] { "SOFT_BUILD", "SOFT_VARIANT", "SOFT_OEM", "SOFT_PDN" }, softwareId.Fields);
        }

        // An engine that only hands packets to its subscribers.
        private sealed class PacketSource : IComEngine
        {
            /// <summary>
            /// Public so the test can count subscriptions and call the handlers directly.
            /// </summary>
            public readonly List<EventHandler<ProtocolPacketReceivedEventArg>> Subscribers = new List<EventHandler<ProtocolPacketReceivedEventArg>>();
            public event EventHandler<ProtocolPacketReceivedEventArg> ProtocolPacketReceived
            {
                add { lock (Subscribers) Subscribers.Add(value); }
                remove { lock (Subscribers) Subscribers.Remove(value); }
            }
            /// <summary>
            /// Sending does nothing; this engine only delivers packets that the test injects.
            /// </summary>
            public void Send(byte[] data) { }
            public void Dispose() { }
        }

        [Fact]
        public void DataRequester_ListensOnceWhileItemsAreRequested_AndPassesOverAShortPacket()
        {
            var engine = new PacketSource();
            // The prefilter looks for 0x2F at byte 3 of each packet.
            using (var requester = new DataRequester(1, engine) { PreFilter = new DataRequester.Filter { StartOffset = 3, FilterBytes = new byte[] { 0x2F } } })
            {
                requester.AddDataVar("{SA}", "0x2F");
                var item = App.Instance.Data.GetAllDataItems(1).First();
                requester.RequestDataItem(item, 100);
                // Requesting the same item again must not add a second subscription, as the Single
                // check below shows.
                requester.RequestDataItem(item, 200);   // the same item at a new interval
                Assert.Single(engine.Subscribers);

                // a three-byte ISO 15765 frame ends before the prefilter's byte 3
                engine.Subscribers.Single()(engine, new ProtocolPacketReceivedEventArg(new PRIVIVAN.AlbeRix.ComEngine.Iso15765.Iso15765Packet(0x7E8, new byte[] { 0x02, 0x3E, 0x00 })));

                // Stopping every request must remove the one subscription.
                requester.StopAllRequests();
                Assert.Empty(engine.Subscribers);
            }
        }

        [Fact]
        public void Controller_FoundFromItsDiscoveryExpression_IsPresentWhenReady_AndDroppedWhenSilent()
        {
            var presence = new List<bool>();
            var present = new ManualResetEventSlim();
            var absent = new ManualResetEventSlim();
            Action<object, ControllerPresenceEventArgs> onPresence = (s, e) =>
            {
                lock (presence) presence.Add(e.IsPresent);
                (e.IsPresent ? present : absent).Set();
            };
            Controller.ControllerPresence += onPresence;
            // Shortened so that a silent controller is dropped within the test; the finally block
            // restores 3000.
            Controller.ControllerDisconnectTimeout = 600;
            try
            {
                using (var pair = new J1939Pair())
                {
                    // the application database's CTIS entry (ECU 0): a status message from 0x33 finds it
                    Controller.MonitorControllers(App.Instance.Data.GetAllEcuDescriptors().Where(d => d.Id == 0).ToList());

                    // an unrelated broadcast finds nothing
                    pair.Ecu.Send(new J1939Packet(J1939Pair.EcuAddress, 0xFF05, new byte[8]));
                    // The 700 ms wait is longer than the 600 ms timeout, so a match would have
                    // shown by then.
                    Assert.False(present.Wait(700));

                    // Up to 50 rounds of 100 ms, about five seconds, each resending the two CTIS
                    // messages until presence is reported.
                    for (int i = 0; i < 50 && !present.IsSet; i++)
                    {
                        pair.Ecu.Send(new J1939Packet(J1939Pair.EcuAddress, 0xFF0A, new byte[] { 0x34, 0x00, 0xFF, 0xA0, 0x5A, 0xFF, 0xFF, 0xFF }));
                        pair.Ecu.Send(new J1939Packet(J1939Pair.EcuAddress, 0xFF00, new byte[] { 0x23, 0x10, 0x00, 0x00, 0x01, 0x78, 0x00, 0x00 }));
                        present.Wait(100);
                    }
                    Assert.True(present.IsSet);
                    Assert.IsType<PRIVIVAN.SeldeNo.Controllers.CTIS.CTISController>(Controller.AvailableControllers.Single());

                    // monitored again while found, it gets no second controller at its location
                    Controller.MonitorControllers(App.Instance.Data.GetAllEcuDescriptors().Where(d => d.Id == 0).ToList());
                    // Three rounds 100 ms apart stay within the 600 ms timeout, so the controller
                    // remains present during the re-monitor.
                    for (int i = 0; i < 3; i++)
                    {
                        pair.Ecu.Send(new J1939Packet(J1939Pair.EcuAddress, 0xFF0A, new byte[] { 0x34, 0x00, 0xFF, 0xA0, 0x5A, 0xFF, 0xFF, 0xFF }));
                        pair.Ecu.Send(new J1939Packet(J1939Pair.EcuAddress, 0xFF00, new byte[] { 0x23, 0x10, 0x00, 0x00, 0x01, 0x78, 0x00, 0x00 }));
                        Thread.Sleep(100);
                    }
                    Assert.Single(Controller.AvailableControllers);

                    // The ECU stops sending after the loop, so the timeout must report the
                    // controller absent.
                    Assert.True(absent.Wait(Wait));
                    Assert.Empty(Controller.AvailableControllers);
                    // Only the first two events are checked: present, then absent.
                    lock (presence) Assert.Equal(new[] { true, false }, presence.Take(2));
                }
            }
            finally
            {
                Controller.ControllerPresence -= onPresence;
                Controller.ControllerDisconnectTimeout = 3000;
            }
        }
    }
}

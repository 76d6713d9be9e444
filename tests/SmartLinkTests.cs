using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PRIVIVAN.AlbeRix.ComEngine.CAN;
using PRIVIVAN.AlbeRix.ComEngine.Iso15765;
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using PRIVIVAN.AlbeRix.ComLinks.SmartLink;
using PRIVIVAN.AlbeRix.EndPoints;
using PRIVIVAN.AlbeRix.Helpers;
using Xunit;
using EndPoint = PRIVIVAN.AlbeRix.EndPoints.EndPoint;

namespace Tests
{
    /// <summary>
    /// A tool and an ECU, each a SmartLink on the port of its own SmartLink stand-in (stubs/bin/smartlink),
    /// found by SerialEndPoint's discovery; the two stand-ins share the virtual vehicle bus (VBUS_DIR).
    /// The test host opens the pseudo-terminals with stubs/bin/libptyioctl.so preloaded (Tests.csproj's run settings).
    /// </summary>
    internal sealed class SmartLinkPair : IDisposable
    {
        private readonly List<Process> _standIns = new List<Process>();
        public SmartLink Tool { get; }
        public SmartLink Ecu { get; }
        public CANEngine ToolCan { get; }
        public CANEngine EcuCan { get; }

        /// <summary>
        /// Tool connects before Ecu, and the CAN engines are taken only after both links are up.
        /// </summary>
        public SmartLinkPair()
        {
            Tool = Connect("tool");
            Ecu = Connect("ecu");
            ToolCan = Tool.GetProtocolEngine<CANEngine>();
            EcuCan = Ecu.GetProtocolEngine<CANEngine>();
        }

        public static string StandIn(string name)
        {
            // Goes four directories up from the test binary's directory into stubs/bin, so it
            // depends on the build output layout.
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/bin", name));
        }

        private SmartLink Connect(string role)
        {
            // The port name includes this process's id and the role, so the two roles and
            // concurrent test runs get different names; stdout gives the port, and stdin is kept
            // to end the process later.
            var standIn = Process.Start(new ProcessStartInfo(StandIn("smartlink"), "/dev/ttyUSB-smartlink-" + Process.GetCurrentProcess().Id + "-" + role)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            });
            _standIns.Add(standIn);
            string port = standIn.StandardOutput.ReadLine();

            var link = new SmartLink();
            // Discovery must list exactly one serial endpoint whose connection string is that
            // port.
            link.Connect(EndPoint.Discover(new List<Type> { typeof(SerialEndPoint) }).Single(e => e.ConnectionString == port));
            return link;
        }

        public void Dispose()
        {
            foreach (var link in new[] { Tool, Ecu }.Where(l => l != null))
                link.Disconnect();
            foreach (var standIn in _standIns)
            {
                standIn.StandardInput.Close();   // the stand-in ends and removes its port name
                standIn.WaitForExit(5000);
            }
        }
    }

    [Collection("App")]
    public class SmartLinkTests
    {
        /// <summary>
        /// Limit in milliseconds for the packet polling and for the protocol answers.
        /// </summary>
        private const int Wait = 5000;

        private static List<CANPacket> Collect(CANEngine engine)
        {
            var received = new List<CANPacket>();
            // Subscribes before anything is sent, so no packet is missed; the lock guards the list
            // against the receive thread.
            engine.PacketReceived += (s, e) => { lock (received) received.Add(e.Packet); };
            return received;
        }

        private static bool Await(List<CANPacket> received, int count)
        {
            // True once at least count packets are in, extra packets included; false after Wait
            // ms.
            return SpinWait.SpinUntil(() => { lock (received) return received.Count >= count; }, Wait);
        }

        private static string Describe(IEnumerable<CANPacket> packets)
        {
            // An extended packet shows its ExtendedId and a standard one its StandardId, in hex,
            // followed by its data; standard 0x123 with data 1, 2, 3 gives "123 01 02 03", and
            // packets are joined with ";".
            return string.Join(";", packets.Select(p => $"{(p.Type == CANPacket.PacketType.Extended ? p.ExtendedId : p.StandardId):X} {p.Data.ToHexString()}"));
        }

        [Fact]
        public void Discovery_ListsTheStandInsPort_AndSmartLinkReadsItsIdBlock_BeforeAndAfterABaudChangeAndAReboot()
        {
            using (var pair = new SmartLinkPair())
            {
                // All id block fields are joined with "/" and compared in a single assertion.
                var id = pair.Tool.GetIdBlock();
                Assert.Equal("7/1.4.2/J1939, Iso15765/None/17.05.2024 00:00:00/SL-STANDIN-00001",
                    $"{id.ApplicationId}/{id.SoftwareVersion}/{id.SoftwareCapabilities}/{id.SupportedEcus}/{id.SoftwareDate:dd.MM.yyyy HH:mm:ss}/{id.CustomerPartNumber}");
                // a CAN frame to send has no answer: without throwOnTimeout, no answer is null
                Assert.Null(pair.Tool.SendAndWait(new SmartLinkData(SmartLinkCommand.CANSend, 0, 0x24, 0x03, 0, 0, 0), 300, null, false));

                // After the serial rate changes, reading the id block again shows that the link
                // still talks at the new rate.
                Assert.True(pair.Tool.SetSerialBaudRate(SerialBaudRate.SerialBaud_576000));
                Assert.Equal(7, pair.Tool.GetIdBlock().ApplicationId);

                // the reboot finds the device at 576000 after trying 4800 and 115200, and leaves it at 115200
                Assert.True(pair.Tool.RebootDevice(200, 0, false));
                // The link still answers after the reboot.
                Assert.Equal(7, pair.Tool.GetIdBlock().ApplicationId);
            }
        }

        [Fact]
        public void CanFrames_GoBothWays_OneAndAList()
        {
            using (var pair = new SmartLinkPair())
            {
                var ecuGot = Collect(pair.EcuCan);
                var toolGot = Collect(pair.ToolCan);

                // The (short) cast selects a standard-id packet, while an int id such as
                // 0x18FEF100 gives an extended one, as Describe's output shows.
                pair.ToolCan.Send(new CANPacket((short)0x123, 1, 2, 3));
                pair.EcuCan.Send(new List<CANPacket> { new CANPacket(0x18FEF100, 9, 8, 7, 6, 5, 4, 3, 2), new CANPacket((short)0x7FF, 0xAA) });

                // The && runs the waits one after the other, so the tool gets its own full Wait
                // only after the ECU's packet has arrived.
                Assert.True(Await(ecuGot, 1) && Await(toolGot, 2));
                Assert.Equal("123 01 02 03", Describe(ecuGot));
                // Both packets of the list arrive, in the order they were sent.
                Assert.Equal("18FEF100 09 08 07 06 05 04 03 02;7FF AA", Describe(toolGot));
            }
        }

        [Fact]
        public void CanFilter_LetsOnlyItsIdThrough_StandardThenExtended()
        {
            using (var pair = new SmartLinkPair())
            {
                var received = Collect(pair.ToolCan);

                // Of the three packets that follow, the standard 0x7E0 and the extended 0x7E8 are
                // filtered out, and only the standard 0x7E8 with data 03 passes.
                pair.ToolCan.FilterStandardID(0x7E8);
                pair.EcuCan.Send(new List<CANPacket> { new CANPacket((short)0x7E0, 1), new CANPacket(0x7E8, 2), new CANPacket((short)0x7E8, 3) });
                Assert.True(Await(received, 1));
                ((ICANLink)pair.Tool).FilterExtendedId(0x18DAF100);
                pair.EcuCan.Send(new List<CANPacket> { new CANPacket((short)0x7E8, 4), new CANPacket(0x18DAF101, 5), new CANPacket(0x18DAF100, 6) });

                Assert.True(Await(received, 2));
                // The pause lets any wrongly passed frame arrive before the exact comparison.
                Thread.Sleep(300);
                Assert.Equal("7E8 03;18DAF100 06", Describe(received));
            }
        }

        [Fact]
        public void Iso15765_Request_IsAnsweredWithAMultiFrameResponse()
        {
            using (var pair = new SmartLinkPair())
            {
                // Twenty payload bytes are more than one CAN frame carries, so the response has to
                // be multi-frame.
                var data = Enumerable.Range(1, 20).Select(i => (byte)i).ToArray();
                var tool = pair.Tool.GetProtocolEngine<Iso15765Engine>();
                // The two engines use crossed identifiers, so each one sends to the other's id.
                tool.CANIdentifier = 0x7E0;
                tool.TargetCANIdentifier = 0x7E8;
                var ecu = pair.Ecu.GetProtocolEngine<Iso15765Engine>();
                ecu.CANIdentifier = 0x7E8;
                ecu.TargetCANIdentifier = 0x7E0;
                ecu.PacketReceived += (s, e) =>
                {
                    // Answers only ReadDataByLocalId, and sends the response from a Task.Run task
                    // rather than inside the PacketReceived handler.
                    if (e.Packet.Service == Iso15765Service.ReadDataByLocalId)
                        Task.Run(() => ecu.Send((short)0x7E8, Iso15765Service.ReadDataByLocalIdResponse, data, 0));
                };

                // Sends a one-byte request and waits up to Wait ms for the answer.
                var answer = tool.Send((short)0x7E0, Iso15765Service.ReadDataByLocalId, new byte[] { 0x90 }, Wait);

                // The answer's data is 0x61 followed by the 20 bytes the ECU sent.
                Assert.Equal(new byte[] { 0x61 }.Concat(data), answer.Data);
            }
        }

        [Fact]
        public void J1939_RequestOverSmartLink_IsAnswered()
        {
            using (var pair = new SmartLinkPair())
            {
                var tool = pair.Tool.GetProtocolEngine<J1939Engine>();
                var ecu = pair.Ecu.GetProtocolEngine<J1939Engine>();
                // The ECU takes address 0x33, the destination the tool's request names.
                ecu.SourceAddress = 0x33;
                ecu.PacketReceived += (s, e) =>
                {
                    // Answers only J1939 request packets (PF 0xEA) whose data asks for PGN 0xFF0B,
                    // replying from 0x33 with an 8-byte payload.
                    if (e.Packet.Pf == 0xEA && Pgn.ToInt(e.Packet.Data, 0) == 0xFF0B)
                        ecu.Send(new J1939Packet(0x33, 0xFF0B, new byte[] { 0, 0, 3, 0, 0, 0, 0, 0 }));
                };

                var answer = tool.Request(0xFF0B, true, 0x33, Wait);

                // The answer must come from 0x33 and carry the ECU's payload unchanged.
                Assert.Equal(0x33, answer.SourceAddress);
                Assert.Equal(new byte[] { 0, 0, 3, 0, 0, 0, 0, 0 }, answer.Data);
            }
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PRIVIVAN.AlbeRix.API.J2534;
using PRIVIVAN.AlbeRix.ComEngine.CAN;
using PRIVIVAN.AlbeRix.ComEngine.Iso15765;
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using PRIVIVAN.AlbeRix.ComLinks.J2534;
using PRIVIVAN.AlbeRix.EndPoints;
using Xunit;
using EndPoint = PRIVIVAN.AlbeRix.EndPoints.EndPoint;

namespace Tests
{
    /// <summary>
    /// Two channels of the J2534 stand-in (stubs/j2534.c) on the virtual bus, found through the registry
    /// entry the stubs' build writes: a J2534Link on each, passing every frame.
    /// </summary>
    internal sealed class J2534Pair : IDisposable
    {
        /// <summary>
        /// Both links share the same bus, so frames sent on A arrive on B and frames sent on B
        /// arrive on A.
        /// </summary>
        public J2534Link A { get; } = new J2534Link();
        public J2534Link B { get; } = new J2534Link();

        /// <summary>
        /// Runs before any use of J2534Pair, the static Discover included, so the environment is
        /// set before any registry access.
        /// </summary>
        static J2534Pair()
        {
            // Mono reads the registry's place once, at the first use of the registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH",
                Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/bin/registry")));
            // A VBUS_DIR already set in the environment is kept; only a missing one defaults to
            // vbus in the temp folder.
            if (Environment.GetEnvironmentVariable("VBUS_DIR") == null)
                Environment.SetEnvironmentVariable("VBUS_DIR", Path.Combine(Path.GetTempPath(), "vbus"));
        }

        /// <summary>
        /// Single throws unless exactly one discovered J2534 endpoint has this name.
        /// </summary>
        public static J2534EndPointInfo Discover()
        {
            return EndPoint.Discover(new List<Type> { typeof(J2534EndPoint) })
                .OfType<J2534EndPointInfo>().Single(i => i.Name == "J2534 on the virtual bus");
        }

        public J2534Pair()
        {
            var info = Discover();
            // Both links connect with the same settings object, set once here.
            info.Protocol = J2534API.ProtocolId.CAN;
            info.ConnectionFlags = J2534API.ConnectionFlags.CAN_ID_BOTH;
            info.BaudRate = 500000;
            foreach (var link in new[] { A, B })
            {
                link.Connect(info);
                // A zero mask with a zero pattern matches every ID, so every frame passes.
                link.SetFilter(J2534API.ProtocolId.CAN, J2534API.FilterType.PASS_FILTER, new byte[4], new byte[4]);
            }
        }

        public void Dispose()
        {
            A.Disconnect();
            B.Disconnect();
        }
    }

    [Collection("App")]
    public class J2534Tests
    {
        /// <summary>
        /// The 5 s bound for engine sends and for each wait for a frame.
        /// </summary>
        private const int Wait = 5000;

        /// <summary>
        /// The handler has to be attached before anything is sent so that no frame is missed; the
        /// collection is unbounded.
        /// </summary>
        private static BlockingCollection<CANPacket> Collect(CANEngine engine)
        {
            var frames = new BlockingCollection<CANPacket>();
            engine.PacketReceived += (s, e) => frames.Add(e.Packet);
            return frames;
        }

        /// <summary>
        /// Stops at count frames or at the first wait that exceeds timeout, so a short timeout with
        /// Assert.Empty checks that nothing came.
        /// </summary>
        private static IEnumerable<string> Take(BlockingCollection<CANPacket> frames, int count, int timeout = Wait)
        {
            var taken = new List<string>();
            for (CANPacket p; taken.Count < count && frames.TryTake(out p, timeout); )
                taken.Add((p.Type == CANPacket.PacketType.Standard ? p.StandardId : p.ExtendedId).ToString("X") + " " + BitConverter.ToString(p.Data));
            return taken;
        }

        /// <summary>
        /// Sets the engine's own and target CAN IDs and whether they are 29-bit.
        /// </summary>
        private static Iso15765Engine Iso(J2534Link link, int id, int targetId, bool extended)
        {
            var engine = link.GetProtocolEngine<Iso15765Engine>();
            engine.UseExtendedCanId = extended;
            engine.CANIdentifier = id;
            engine.TargetCANIdentifier = targetId;
            return engine;
        }

        /// <summary>
        /// The short cast picks the 11-bit constructor and the int picks the 29-bit one.
        /// </summary>
        private static CANPacket Frame(int id, bool extended, params byte[] data)
        {
            return extended ? new CANPacket(id, data) : new CANPacket((short)id, data);
        }

        [Fact]
        public void Discover_ListsTheStandInWithItsRegistryValues()
        {
            var info = J2534Pair.Discover();

            Assert.Equal("PRIVIVAN stand-in/J2534 on the virtual bus", info.Description);
            Assert.Equal(1, info.NumChannels_CAN);
            Assert.EndsWith("stubs/bin/libj2534.so", info.ConnectionString);
            // the template parameter is optional
            Assert.Contains(J2534EndPoint.DiscoverEndPoints(new List<IEndPointInfo>()), i => i.Description == info.Description);
        }

        [Fact]
        public void EndPoint_TakesRxParamsBeforeConnect_AndSendsAMessageListWithoutJ2534Args()
        {
            using (var pair = new J2534Pair())
            {
                var atB = Collect(pair.B.GetProtocolEngine<CANEngine>());
                // RxMaxMsgCount is set before Connect, which is the order this test checks.
                var endPoint = new J2534EndPoint { RxMaxMsgCount = 4 };
                endPoint.Connect(pair.A.ConnectedEndPoint);
                try
                {
                    // The first four bytes hold CAN ID 0x123 in big-endian order and 0xAA is the
                    // data, hence "123 AA".
                    endPoint.Send(null, new byte[] { 0, 0, 1, 0x23, 0xAA }, 1, 1000);

                    Assert.Equal(new[] { "123 AA" }, Take(atB, 1));
                }
                finally
                {
                    // In finally, so this endpoint is disconnected before the pair disposes its
                    // links.
                    endPoint.Disconnect();
                }
            }
        }

        [Fact]
        public void CanFrames_With11And29BitIds_GoBothWays_OneByOneAndAsAList()
        {
            using (var pair = new J2534Pair())
            {
                var a = pair.A.GetProtocolEngine<CANEngine>();
                var b = pair.B.GetProtocolEngine<CANEngine>();
                var atA = Collect(a);
                var atB = Collect(b);

                // One list holding an 11-bit and a 29-bit frame, sent in a single call.
                a.Send(new List<CANPacket> { new CANPacket((short)0x123, 1, 2, 3), new CANPacket(0x18FEF100, 1, 2, 3, 4, 5, 6, 7, 8) });
                b.Send(new CANPacket((short)0x7FF, 0xAA));
                // 0x7FF and 0x1FFFFFFF are the highest 11- and 29-bit IDs.
                b.Send(new CANPacket(0x1FFFFFFF, 0xBB, 0xCC));

                // Each side receives the frames in the order they were sent.
                Assert.Equal(new[] { "123 01-02-03", "18FEF100 01-02-03-04-05-06-07-08" }, Take(atB, 2));
                Assert.Equal(new[] { "7FF AA", "1FFFFFFF BB-CC" }, Take(atA, 2));
            }
        }

        [Theory]
        [InlineData(0x7E0, 0x7E8, false)]
        [InlineData(0x18DA33F9, 0x18DAF933, true)]
        public void Iso15765_RequestIsAnsweredWithAMultiFrameResponse(int requestId, int responseId, bool extended)
        {
            using (var pair = new J2534Pair())
            {
                var tester = Iso(pair.A, requestId, responseId, extended);
                // The ECU gets the tester's IDs swapped, so each listens on what the other sends
                // on.
                var ecu = Iso(pair.B, responseId, requestId, extended);
                // 21 bytes: positive response 0x61 and then 1 to 20.
                var answer = new byte[] { 0x61 }.Concat(Enumerable.Range(1, 20).Select(i => (byte)i)).ToArray();
                ecu.PacketReceived += (s, e) =>
                {
                    // The multi-frame send runs on another task so that the receive handler
                    // returns while it runs.
                    if (e.Packet.Service == Iso15765Service.ReadDataByLocalId)
                        Task.Run(() => ecu.Send(new Iso15765Packet(ecu, PduType.FirstFrame,
                            Frame(responseId, extended, new byte[] { 0x10, (byte)answer.Length }.Concat(answer).ToArray()))));
                };

                // Single frame: length 2, service 0x21, local id 1.
                var response = tester.Send(new Iso15765Packet(tester, PduType.SingleFrame, Frame(requestId, extended, 0x02, 0x21, 0x01)), Wait);

                Assert.Equal(answer, response.Data);
            }
        }

        [Fact]
        public void Iso15765_SenderHoldsOnWait_AndSendsBlockSizeFramesPerFlowControl()
        {
            using (var pair = new J2534Pair())
            {
                var sender = Iso(pair.A, 0x7E0, 0x7E8, false);
                var receiver = pair.B.GetProtocolEngine<CANEngine>();
                var frames = Collect(receiver);
                // 29 bytes: a first frame and four consecutive frames
                var send = Task.Run(() => sender.Send((short)0x7E0, Iso15765Service.WriteDataByLocalId, new byte[28]));

                Assert.StartsWith("7E0 10-1D-3B", Take(frames, 1).Single());
                // Flow status Wait must hold the sender; no frame may follow within 300 ms.
                receiver.Send((short)0x7E8, 0x31, 0, 0);   // flow status Wait
                Assert.Empty(Take(frames, 1, 300));
                receiver.Send((short)0x7E8, 0x30, 2, 0);   // continue, block size 2
                // Characters 4 and 5 of each line are the PCI byte right after "7E0 ".
                Assert.Equal(new[] { "21", "22" }, Take(frames, 2).Select(f => f.Substring(4, 2)));
                // After a block of 2 the sender stops again and waits for the next flow control.
                Assert.Empty(Take(frames, 1, 300));
                // Block size 0 lets the sender send the rest without any further flow control.
                receiver.Send((short)0x7E8, 0x30, 0, 0);
                Assert.Equal(new[] { "23", "24" }, Take(frames, 2).Select(f => f.Substring(4, 2)));
                send.Wait(Wait);
            }
        }

        [Fact]
        public void Iso15765_FixedAddressing_SendsFlowControlOnThePhysicalId()
        {
            using (var pair = new J2534Pair())
            {
                var tester = Iso(pair.A, 0x18DA33F9, 0x18DAF933, true);
                // With fixed addressing the flow control ID is built from TargetAddress and
                // SourceAddress.
                tester.UseFixedAddressing = true;
                tester.TargetAddress = 0x33;
                tester.SourceAddress = 0xF9;
                var ecu = pair.B.GetProtocolEngine<CANEngine>();
                var frames = Collect(ecu);

                // A first frame of 20 bytes (0x14) to the tester, which has to send flow control.
                ecu.Send(new CANPacket(0x18DAF933, 0x10, 0x14, 0x61, 1, 2, 3, 4, 5));   // a first frame to the tester

                // Flow control on 0x18DA33F9: continue, block size 0, STmin 1, padded with 0x55.
                Assert.Equal(new[] { "18DA33F9 30-00-01-55-55-55-55-55" }, Take(frames, 1));
            }
        }

        [Fact]
        public void Iso15765_ResponsePendingAndThenNoAnswer_TimesOut()
        {
            using (var pair = new J2534Pair())
            {
                var tester = Iso(pair.A, 0x7E0, 0x7E8, false);
                var ecu = pair.B.GetProtocolEngine<CANEngine>();
                // Every frame B receives is answered with 7F 21 78, response pending for service
                // 0x21, and nothing more follows.
                ecu.PacketReceived += (s, e) => ecu.Send((short)0x7E8, 0x03, 0x7F, 0x21, 0x78);

                // Run on a task with a 1 s timeout so the exception can be caught from Wait.
                var send = Task.Run(() => tester.Send(new Iso15765Packet(tester, PduType.SingleFrame, Frame(0x7E0, false, 0x02, 0x21, 0x01)), 1000));

                // Task.Wait wraps the send's exception in an AggregateException.
                var failed = Assert.Throws<AggregateException>(() => send.Wait(Wait));
                Assert.IsAssignableFrom<System.TimeoutException>(failed.InnerException);
            }
        }

        [Fact]
        public void Iso15765_AMultiFramePacketSentTwice_GoesOutWholeEachTime()
        {
            using (var pair = new J2534Pair())
            {
                var sender = Iso(pair.A, 0x7E0, 0x7E8, false);
                var receiver = pair.B.GetProtocolEngine<CANEngine>();
                var frames = Collect(receiver);
                // Each first frame gets flow control with block size 0, so the whole packet goes
                // out without stopping.
                receiver.PacketReceived += (s, e) => { if (e.Packet.Data[0] == 0x10) receiver.Send((short)0x7E8, 0x30, 0, 0); };
                // A first frame with length 10: service 0x3B and 1 to 9.
                var packet = new Iso15765Packet((short)0x7E0, new byte[] { 0x10, 0x0A, 0x3B, 1, 2, 3, 4, 5, 6, 7, 8, 9 });

                sender.Send(packet);
                sender.Send(packet);

                // The first frame carries 0x3B and 1 to 5; the consecutive frame carries 6 to 9,
                // padded with 0x55.
                var once = new[] { "7E0 10-0A-3B-01-02-03-04-05", "7E0 21-06-07-08-09-55-55-55" };
                // The second send must repeat the first send's frames exactly.
                Assert.Equal(once.Concat(once), Take(frames, 4));
            }
        }

        [Fact]
        public void J1939_RequestOverJ2534_IsAnsweredByRtsCts()
        {
            var twenty = Enumerable.Range(1, 20).Select(i => (byte)i).ToArray();
            using (var pair = new J2534Pair())
            {
                var tool = pair.A.GetProtocolEngine<J1939Engine>();
                var ecu = pair.B.GetProtocolEngine<J1939Engine>();
                // The ECU answers as 0x33, the address the tool's request goes to.
                ecu.SourceAddress = 0x33;
                ecu.PacketReceived += (s, e) =>
                {
                    if (e.Packet.Pf == 0xEA && Pgn.ToInt(e.Packet.Data, 0) == 0xFEEB)
                        ecu.Send(new J1939Packet(0x33, 0xFEEB, twenty), 0xF9);
                };

                // The call returns only once the whole 20-byte message has been reassembled.
                var answer = tool.Request(0xFEEB, true, 0x33, Wait);

                Assert.Equal(0x33, answer.SourceAddress);
                Assert.Equal(twenty, answer.Data);
            }
        }
    }
}

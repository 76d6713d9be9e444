/*
 * Each test builds a fresh J1939Pair and plays the far side in a PacketReceived handler that
 * answers or records, then makes one engine call and checks what crossed the pair. Handlers run
 * off the test thread, so their results reach the asserts through CountdownEvent,
 * ManualResetEventSlim, SemaphoreSlim or a lock, each bounded by Wait. The calls covered are
 * SendAndWait, DM13 broadcast control, DM14/DM15/DM16 memory access with a seed and key, DM18
 * security, two concurrent requests and transport sessions that time out.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The J1939 engine's public calls between the tool (0xF9) and an ECU (0x33) joined by CommsTests' J1939Pair.
    /// </summary>
    [Collection("App")]
    public class J1939EngineTests
    {
        /// <summary>
        /// The 5 s bound for every wait and every engine timeout here.
        /// </summary>
        private const int Wait = 5000;
        /// <summary>
        /// The tool's source address, used as the destination of the ECU's answers.
        /// </summary>
        private const byte Tool = 0xF9;

        /// <summary>
        /// Twenty bytes, 1 to 20, which is more than one frame holds, so they travel by the
        /// transport protocol.
        /// </summary>
        private static readonly byte[] Twenty = Enumerable.Range(1, 20).Select(i => (byte)i).ToArray();

        /// <summary>
        /// The answer is either a proprietary A message to the tool or an acknowledgment to global;
        /// both count as answering the request.
        /// </summary>
        [Theory]
        [InlineData(0xEFF9, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 })]                    // the answer, to the tool
        [InlineData(0xE8FF, new byte[] { 1, 0xFF, 0xFF, 0xFF, 0xF9, 0x00, 0xEF, 0x00 })]  // a NACK naming 0xEF00
        public void SendAndWait_OfAPdu1Pgn_ReturnsTheAnswerFromTheOtherAddress(int answerPgn, byte[] answer)
        {
            using (var pair = new J1939Pair())
            {
                pair.Ecu.PacketReceived += (s, e) =>
                {
                    // Only the request to the ECU (0xEF33) triggers the answer, so nothing else
                    // can end the wait.
                    if (e.Packet.PGN == 0xEF33) pair.Ecu.Send(new J1939Packet(J1939Pair.EcuAddress, answerPgn, answer));
                };

                // SendAndWait must return the answer packet itself, so its PGN is the one chosen
                // by the row.
                Assert.Equal(answerPgn, pair.Tool.SendAndWait(new J1939Packet(Tool, 0xEF33, new byte[8]), Wait).PGN);
            }
        }

        [Fact]
        public void Dm13_AndALongPdu2MessageWithoutDestination_GoToAllOnTheirPgn()
        {
            using (var pair = new J1939Pair())
            {
                var seen = new List<J1939Packet>();
                // Three packets are expected: two DM13s and the 20-byte 0xFEEB.
                var got = new CountdownEvent(3);
                pair.Ecu.PacketReceived += (s, e) =>
                {
                    // 0xDFFF is DM13 to global; the list is locked because the handler may run on
                    // another thread.
                    if (e.Packet.PGN == 0xDFFF || e.Packet.PGN == 0xFEEB) { lock (seen) seen.Add(e.Packet); got.Signal(); }
                };

                // Stop and then start, so the two DM13s must arrive in this order.
                pair.Tool.StopBroadcasts(sourceAddress: Tool);
                pair.Tool.StartBroadcasts(sourceAddress: Tool);
                // A PDU2 PGN longer than 8 bytes with no destination goes to all by BAM.
                pair.Tool.Send(new J1939Packet(Tool, 0xFEEB, Twenty));

                Assert.True(got.Wait(Wait));
                // The low two bits of DM13 byte 1 set the current data link: 00 (0xFC) stops it
                // and 01 (0xFD) starts it.
                Assert.Equal(new byte[] { 0xFC, 0xFD }, seen.Take(2).Select(p => p.Data[0]));
                Assert.Equal(Twenty, seen[2].Data);
            }
        }

        [Fact]
        public void MemoryAccess_AKeyedDirectWrite_AndALongRead_CarryTheirPointerTypeAndByteCounts()
        {
            using (var pair = new J1939Pair())
            {
                var dm14s = new List<byte[]>();
                byte[] dm16 = null;
                pair.Ecu.PacketReceived += (s, e) =>
                {
                    var p = e.Packet;
                    // Bits 3 to 1 of DM14 byte 2 hold the command, which tells the read apart from
                    // the write.
                    bool read = p.Pf == 0xD9 && ((p.Data[1] >> 1) & 7) == (int)MemoryAccessCommand.Read;
                    if (p.Pf == 0xD9)
                    {
                        dm14s.Add(p.Data);   // the first write gets a seed, its keyed DM14 and the read proceed
                        // A keyless write (key byte 0xFF) gets seed 0x1234, which makes the tool
                        // ask for a key; the keyed retry and the read get 0xFFFF.
                        pair.Ecu.MemoryAccessResponse(Tool, 0, MemoryAccessStatus.Proceed, 0, 0, (ushort)(p.Data[6] == 0xFF && !read ? 0x1234 : 0xFFFF), J1939Pair.EcuAddress);
                        // The read's data follows its Proceed; at 20 bytes it goes by the
                        // transport protocol.
                        if (read) pair.Ecu.MemoryData(Tool, Twenty);
                    }
                    // 0xD7 is DM16; only the write sends one towards the ECU, and it is kept for
                    // the assert.
                    if (p.Pf == 0xD7) dm16 = p.Data;
                    if (p.Pf == 0xD7 || (p.Pf == 0xEC && p.Data[0] == 0x13))   // the written data, or the read's end of message
                        pair.Ecu.MemoryAccessResponse(Tool, 0, MemoryAccessStatus.OperationCompleted, 0, 0, 0xFFFF, J1939Pair.EcuAddress);
                };
                // Answers the seed with key AB CD, which the tool must put into its second DM14.
                pair.Tool.DataSecurityRequired += (source, type, seed) => new byte[] { 0xAB, 0xCD };

                // Writes 3 bytes at 0x1000; the seed and key exchange happens inside this call.
                pair.Tool.MemoryWriteDirect(J1939Pair.EcuAddress, new byte[] { 1, 2, 3 }, 0x1000, Wait);
                // Reads 20 bytes at 0x2000; the two timeouts are both Wait.
                var read = pair.Tool.MemoryReadDirect(J1939Pair.EcuAddress, 20, 0x2000, Wait, Wait);

                // Bit 5 of DM14 byte 2 is the pointer type, and 0 means Direct.
                Assert.Equal(new[] { 0, 0 }, dm14s.Take(2).Select(d => (d[1] >> 4) & 1));   // the write's DM14s: Direct
                // Byte index 6 is the low byte of the key, 0xAB from the handler above.
                Assert.Equal(0xAB, dm14s[1][6]);
                // The write's DM16 starts with its count, 3, then the three bytes, padded with
                // 0xFF to 8.
                Assert.Equal(new byte[] { 3, 1, 2, 3, 0xFF, 0xFF, 0xFF, 0xFF }, dm16);
                Assert.Equal(Twenty, read.Data);   // its DM16 counted 0xFF
            }
        }

        [Fact]
        public void MemoryAccess_ABootLoadThatProceeds_EndsWithoutSendingItsData()
        {
            using (var pair = new J1939Pair())
            {
                var dm16 = new ManualResetEventSlim();
                pair.Ecu.PacketReceived += (s, e) =>
                {
                    // Every DM14 gets Proceed and no later completion, so the operation ends at
                    // Proceed.
                    if (e.Packet.Pf == 0xD9) pair.Ecu.MemoryAccessResponse(Tool, 0, MemoryAccessStatus.Proceed, 0, 0, 0xFFFF, J1939Pair.EcuAddress);
                    // Sets the event if the tool sends a DM16 at all.
                    if (e.Packet.Pf == 0xD7) dm16.Set();
                };

                // A 3-byte Direct BootLoad at 0x1000 from the tool, with both waits at 5 s.
                var op = pair.Tool.SendMemoryAccess(J1939Pair.EcuAddress, 3, MemoryAccessPointerType.Direct, MemoryAccessCommand.BootLoad, 0x1000, 0, new byte[] { 1, 2, 3 }, Wait, Wait, Tool);

                Assert.Equal(MemoryAccessStatus.Proceed, op.Status);
                // No DM16 arrives within 1 s, so a BootLoad sends no data after Proceed.
                Assert.False(dm16.Wait(1000));
            }
        }

        [Fact]
        public void DataSecurity_AKey_ReadsBackByDm18WithItsTypeAndLength()
        {
            using (var pair = new J1939Pair())
            {
                DM18 key = null;
                var got = new ManualResetEventSlim();
                pair.Ecu.PacketReceived += (s, e) =>
                {
                    // 0xD4 is DM18; FromPacket parses it so the type and key can be compared.
                    if (e.Packet.Pf == 0xD4) { key = DM18.FromPacket(e.Packet); got.Set(); }
                };

                // Sends a 4-byte LongKey to the ECU from the tool.
                pair.Tool.DataSecurity(J1939Pair.EcuAddress, 4, SecurityEntityType.LongKey, new byte[] { 0xA1, 0xA2, 0xA3, 0xA4 }, Tool);

                Assert.True(got.Wait(Wait));
                Assert.Equal(SecurityEntityType.LongKey, key.SecurityEntityType);
                Assert.Equal(new byte[] { 0xA1, 0xA2, 0xA3, 0xA4 }, key.DataSecurityParameter);
            }
        }

        [Fact]
        public void Request_TwoAtOnceForOnePgn_AreEachAnswered()
        {
            using (var pair = new J1939Pair())
            {
                var asked = new SemaphoreSlim(0);
                pair.Ecu.PacketReceived += (s, e) =>
                {
                    // 0xEA is the request PGN, and its first three data bytes name the PGN
                    // requested.
                    if (e.Packet.Pf == 0xEA && Pgn.ToInt(e.Packet.Data, 0) == 0xFF0B) asked.Release();
                };
                // Two requests for the same PGN start at once on pool threads.
                var requests = new[] { 0, 1 }.Select(i => Task.Run(() => pair.Tool.Request(0xFF0B, true, J1939Pair.EcuAddress, Wait))).ToArray();
                // Both requests must reach the ECU before any answer is sent.
                Assert.True(asked.Wait(Wait) && asked.Wait(Wait));

                pair.Ecu.Send(new J1939Packet(J1939Pair.EcuAddress, 0xFF0B, new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 }));
                // The second answer is sent only after one request has finished with the first.
                Task.WaitAny(requests, Wait);   // the first is answered and done
                pair.Ecu.Send(new J1939Packet(J1939Pair.EcuAddress, 0xFF0B, new byte[] { 2, 0, 0, 0, 0, 0, 0, 0 }));

                // Sorted, so it does not matter which task got which answer; each task must get
                // its own.
                Assert.Equal(new byte[] { 1, 2 }, requests.Select(r => r.Result.Data[0]).OrderBy(b => b));
            }
        }

        [Theory]
        [InlineData(0xFF, 0x20)]   // BAM
        [InlineData(0xF9, 0x10)]   // RTS/CTS to the tool, which aborts it on the timeout
        public void TransportSession_ThatLosesPackets_EndsOnTimeout_AndTheSendersNextMessageArrives(int destination, byte control)
        {
            using (var pair = new J1939Pair())
            {
                J1939Packet received = null;
                var got = new ManualResetEventSlim();
                var aborted = new ManualResetEventSlim();
                pair.Tool.PacketReceived += (s, e) =>
                {
                    // Only reassembled messages longer than 8 bytes are kept, so the lost
                    // session's single frame does not count.
                    if (e.Packet.Data.Length > 8) { received = e.Packet; got.Set(); }
                };
                pair.Ecu.PacketReceived += (s, e) =>
                {
                    // A TP.CM abort (0xFF) with reason 3, which is a timeout.
                    if (e.Packet.Pf == 0xEC && e.Packet.Data[0] == 0xFF && e.Packet.Data[1] == 3) aborted.Set();
                };

                // a 20-byte 0xFEEB of which only the first of its three packets comes
                pair.Ecu.Send(new J1939Packet(J1939Pair.EcuAddress, 0xEC00 | destination, new byte[] { control, 20, 0, 3, 3, 0xEB, 0xFE, 0 }));
                // TP.DT sequence 1 carries bytes 1 to 7; packets 2 and 3 never come.
                pair.Ecu.Send(new J1939Packet(J1939Pair.EcuAddress, 0xEB00 | destination, new byte[] { 1, 1, 2, 3, 4, 5, 6, 7 }));
                // Longer than the receiver's transport timeout, so the broken session is dropped
                // before the next message.
                Thread.Sleep(2000);
                // A second 20-byte message from the same sender to the same destination, which
                // needs a new session.
                pair.Ecu.Send(new J1939Packet(J1939Pair.EcuAddress, 0xFEDA, Twenty), destination);

                Assert.True(got.Wait(Wait));
                Assert.Equal(0xFEDA, received.PGN);
                Assert.Equal(Twenty, received.Data);
                // Only the RTS/CTS row must have aborted; the BAM row must not.
                Assert.Equal(destination != 0xFF, aborted.IsSet);
            }
        }
    }
}

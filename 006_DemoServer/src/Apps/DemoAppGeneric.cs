/*
 * Simulates J1939 controllers described by DemoData. The constructor builds a DemoController and a
 * ControllerState for each configured controller, then starts it with ControllerThread and
 * PacketReceived as callbacks. Each network client gets an RP1210ComLink that is handed to every
 * controller, and the link is disconnected when that client is removed. ControllerThread runs
 * timer ops that are due and sleeps until the next timer is due. OnPacketReceived answers PGN
 * requests with stored data and runs the response ops. Ops are dispatched by RunOp and change
 * PgnRef data under _pgnDataLock, the same lock that is held while request replies read that data.
 */
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using PRIVIVAN.AlbeRix.ComLinks;
using PRIVIVAN.AlbeRix.ComLinks.RP1210;
using PRIVIVAN.AlbeRix.EndPoints;
using PRIVIVAN.AlbeRix.EndPoints.RP1210;
using PRIVIVAN.AlbeRix.Net;
using DemoServer.Data;
using DemoServer.Data.Refs;
using static DemoServer.Data.Variables;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PRIVIVAN.AlbeRix.Logging;
using static DemoServer.Data.DemoData;
using PRIVIVAN.AlbeRix;

namespace DemoServer.Apps
{
    class DemoAppGeneric : DemoApp
    {
        public const string APP_NAME = "DemoServerAppGeneric";

        public override string Name
        {
            get
            {
                return APP_NAME;
            }
        }

        #region Properties
        /// <summary>
        /// Keyed by controller source address; this is the same key used for Controllers, so
        /// callbacks can find the state from the DemoController they receive.
        /// </summary>
        Dictionary<int, ControllerState> States { get; set; } = new Dictionary<int, ControllerState>();
        #endregion

        #region Fields
        /// <summary>
        /// Serializes client add and remove, so that Links and the controllers' client sets change
        /// together.
        /// </summary>
        object _syncLock = new object();
        /// <summary>
        /// Guards read-modify-write of PGN data. RunOpSet holds it while OpCopyBytes and OpCopyByte
        /// take it again, which works because C# lock is reentrant on the same thread.
        /// </summary>
        object _pgnDataLock = new object();
        #endregion

        #region Constructors
        public DemoAppGeneric(string appName, DemoData data) :
            base(appName, data)
        {
            foreach (var x in data.Controllers.Values)
            {
                DemoController controller = new DemoController(x.Name, (byte)x.SourceAddress);
                Controllers.Add(controller.SourceAddress, controller);

                ControllerState state = new ControllerState() { Data = x };
                foreach (var y in x.Timers)
                {
                    // Seeding the last tick one period back makes every timer due on the first
                    // pass: with period 100 and TickCount 5000 the seed is 4900, so the delta is
                    // 100, which is at least 100. A duplicate timer name makes Dictionary.Add
                    // throw.
                    state.LastTimerTick.Add(y.Name, Environment.TickCount - y.Period);
                }
                // A second controller with the same source address makes Dictionary.Add throw
                // here.
                States.Add(controller.SourceAddress, state);

                // Started only after its state is in States, because both callbacks look the
                // controller up there.
                controller.Start(ControllerThread, PacketReceived);
            }
        }

        /// <summary>
        /// Wraps the client in an RP1210 link whose outgoing data passes through
        /// RP1210EndPoint.WrapData. An exception from one controller is swallowed so the remaining
        /// controllers still receive the link.
        /// </summary>
        protected override void OnNewClient(NetworkClient client)
        {
            lock (_syncLock)
            {
                base.OnNewClient(client);

                NetworkEndPointInfo endPointInfo = new NetworkEndPointInfo();
                endPointInfo.Client = client;
                endPointInfo.TransmissionWrapper = RP1210EndPoint.WrapData;
                RP1210ComLink link = new RP1210ComLink();
                link.Connect(endPointInfo);
                Links.Add(link);

                foreach (var x in Controllers.Values)
                {
                    try { x.NewClient(link); }
                    catch (Exception) { }
                }
            }
        }

        protected override void OnRemoveClient(NetworkClient client)
        {
            lock (_syncLock)
            {
                base.OnRemoveClient(client);

                // Matches are collected first because Links cannot be modified while it is being
                // enumerated.
                List<IComLink> linksToRemove = new List<IComLink>();
                foreach (var x in Links)
                {
                    if (x.ConnectedEndPoint is NetworkEndPointInfo && (x.ConnectedEndPoint as NetworkEndPointInfo).Client == client)
                    {
                        linksToRemove.Add(x);
                        foreach (var y in Controllers.Values)
                        {
                            try { y.RemoveClient(x); }
                            catch (Exception) { }
                        }
                    }
                }

                foreach (var x in linksToRemove)
                {
                    // A failed disconnect is ignored so the link is still removed from Links.
                    try { x.Disconnect(); }
                    catch (Exception) { }
                    Links.Remove(x);
                }
            }
        }

        /// <summary>
        /// Maps the PGN to a variable name through Pgns, then resolves that name in Vars. The
        /// result is null if the variable is not a PgnRef.
        /// </summary>
        PgnRef GetPgnRef(DemoController controller, int pgn)
        {
            ControllerData controllerData = States[controller.SourceAddress].Data;
            string name = controllerData.Pgns[pgn];
            return controllerData.Vars.GetRef(name) as PgnRef;
        }

        /// <summary>
        /// Logs any exception so that a bad packet or op does not propagate into the controller's
        /// receive path.
        /// </summary>
        private void PacketReceived(DemoController controller, J1939Packet packet)
        {
            try { OnPacketReceived(controller, packet); }
            catch (Exception ex)
            {
                Log.AppLog.ErrorException("Error processing packet.", ex);
            }
        }

        private void ControllerThread(DemoController controller)
        {
            ControllerState state;
            if (States.TryGetValue(controller.SourceAddress, out state))
            {
                int deltaTime = int.MaxValue;
                int tickCount = Environment.TickCount;
                foreach (var x in state.Data.Timers)
                {
                    // The int subtraction stays correct across TickCount wraparound because C#
                    // arithmetic is unchecked by default.
                    int tickDelta = tickCount - state.LastTimerTick[x.Name];
                    if (tickDelta >= x.Period)
                    {
                        state.LastTimerTick[x.Name] = tickCount;

                        foreach (Op op in x.Ops)
                        {
                            RunOp(controller, state.Data, op);
                        }
                    }
                    // Milliseconds until this timer is next due: a timer that just fired gives its
                    // full period, and a 100 ms timer last fired 30 ms ago gives 70. The minimum
                    // over all timers becomes the sleep.
                    tickDelta = x.Period - (tickCount - state.LastTimerTick[x.Name]);
                    if (tickDelta < deltaTime) { deltaTime = tickDelta; }
                }
                // With no timers, deltaTime stays int.MaxValue and the call sleeps that many
                // milliseconds.
                Thread.Sleep(deltaTime);
            }
        }

        private void OnPacketReceived(DemoController controller, J1939Packet packet)
        {
            ControllerState state;
            if (States.TryGetValue(controller.SourceAddress, out state))
            {
                // Accepts PDU2 broadcasts, and PDU1 packets whose destination (Ps) is either the
                // global address or this controller.
                if (packet.PduFormat == PduFormat.PDU2 || packet.Ps == J1939Engine.GlobalAddress || packet.Ps == controller.SourceAddress)
                {
                    // The low byte of a Request PGN carries the destination, so masking it off
                    // matches requests sent to any address.
                    if ((packet.PGN & 0xFF00) == (int)PgnLong.Request)
                    {
                        // The requested PGN is read from the start of the payload.
                        int pgn = Pgn.ToInt(packet.Data, 0);
                        if (state.Data.Pgns.ContainsKey(pgn))
                        {
                            // Requested PGN
                            lock (_pgnDataLock)
                            {
                                // Held so the reply never reads PGN data while an op is rewriting
                                // it. The reply is addressed back to the requester.
                                PgnRef pgnRef = GetPgnRef(controller, pgn);
                                controller.Send(new J1939Packet()
                                {
                                    PGN = pgn,
                                    Priority = pgnRef.Priority,
                                    SourceAddress = controller.SourceAddress,
                                    Data = pgnRef.Data.GetBytes()
                                }, packet.SourceAddress);
                            }
                        }
                    }
                    // Response ops are keyed on the received PGN. This check also runs for request
                    // packets, independently of the reply above.
                    if (state.Data.PgnResponses.ContainsKey(packet.PGN))
                    {
                        // Found response event
                        state.Data.Vars.SetVar(SysVar.ResponseData, new StaticValue<byte[]>(packet.Data));
                        state.Data.Vars.SetVar(SysVar.ResponseSourceAddress, new StaticValue<byte>(packet.SourceAddress));
                        foreach (var op in state.Data.PgnResponses[packet.PGN].Ops)
                        {
                            RunOp(controller, state.Data, op, packet);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Op types not listed here are silently ignored. The args are passed through to the nested
        /// ops.
        /// </summary>
        private void RunOp(DemoController controller, ControllerData controllerData, Op op, params object[] args)
        {
            if (op is OpSendPgn) { RunOpSendPgn(controller, controllerData, op as OpSendPgn); }
            else if (op is OpCopy) { RunOpCopy(controller, controllerData, op as OpCopy, args); }
            else if (op is OpIfEq) { RunOpIfEq(controller, controllerData, op as OpIfEq, args); }
            else if (op is OpSet) { RunOpSet(controller, controllerData, op as OpSet, args); }
        }

        /// <summary>
        /// Without inline data, sends the controller's stored PGN value; with inline data, sends
        /// that data with the op's own priority.
        /// </summary>
        private void RunOpSendPgn(DemoController controller, ControllerData controllerData, OpSendPgn opSendPgn)
        {
            if (opSendPgn.Data == null)
            {
                PgnRef pgnRef = GetPgnRef(controller, opSendPgn.PgnToSend.GetInt());
                int? destAddress = null;

                J1939Packet packet = new J1939Packet()
                {
                    PGN = opSendPgn.PgnToSend.GetInt(),
                    Priority = pgnRef.Priority,
                    SourceAddress = controller.SourceAddress,
                    Data = pgnRef.Data.GetBytes()
                };
                // Payloads over 8 bytes do not fit a single CAN frame, so an explicit destination
                // is passed: Ps for PDU1, or global for PDU2. Shorter payloads pass null.
                if (packet.Data.Length > 8)
                {
                    if (packet.PduFormat == PduFormat.PDU1)
                    {
                        destAddress = packet.Ps;
                    }
                    else if (packet.PduFormat == PduFormat.PDU2)
                    {
                        destAddress = J1939Engine.GlobalAddress;
                    }
                }
                controller.Send(packet, destAddress);
            }
            else
            {
                J1939Packet packet = new J1939Packet()
                {
                    PGN = opSendPgn.PgnToSend.GetInt(),
                    Priority = opSendPgn.Priority,
                    SourceAddress = controller.SourceAddress,
                    Data = opSendPgn.Data
                };
                controller.Send(packet);
            }
        }

        /// <summary>
        /// Nested ops run only when Eval is true, and they receive the same args.
        /// </summary>
        private void RunOpIfEq(DemoController controller, ControllerData controllerData, OpIfEq opIfEq, params object[] args)
        {
            if (opIfEq.Eval())
            {
                foreach (var op in opIfEq.Ops)
                {
                    RunOp(controller, controllerData, op, args);
                }
            }
        }

        /// <summary>
        /// Each item writes its Source into the target PGN data. Locking is done inside the copy
        /// helpers.
        /// </summary>
        private void RunOpCopy(DemoController controller, ControllerData controllerData, OpCopy opCopy, params object[] args)
        {
            PgnRef pgnRef = GetPgnRef(controller, opCopy.Target.GetInt());
            foreach (var x in opCopy.Data)
            {
                if (x is DataBytes) { OpCopyBytes(x as DataBytes, x.Source, pgnRef.Data); }
                else if (x is DataByte) { OpCopyByte(x as DataByte, x.Source, pgnRef.Data); }
            }
        }

        /// <summary>
        /// The whole set runs under one lock, so readers never see the zero-filled intermediate
        /// state.
        /// </summary>
        private void RunOpSet(DemoController controller, ControllerData controllerData, OpSet opSet, params object[] args)
        {
            PgnRef pgnRef = GetPgnRef(controller, opSet.Target.GetInt());
            lock (_pgnDataLock)
            {
                // Clear values
                if (opSet.Data.Exists(x => x is DataBytes)) { pgnRef.Data.SetValue(new byte[opSet.ByteLength]); }

                foreach (var x in opSet.Data)
                {
                    if (x is DataBytes) { OpCopyBytes(x as DataBytes, x.Source, pgnRef.Data); }
                    else if (x is DataByte) { OpCopyByte(x as DataByte, x.Source, pgnRef.Data); }
                }
            }
        }

        private void OpCopyBytes(DataBytes dataBytes, IValue source, IValue destination)
        {
            lock (_pgnDataLock)
            {
                byte[] srcData = source.GetBytes();
                byte[] destData = destination.GetBytes();

                // Without Count, the copy runs to the end of the source: an 8-byte source with
                // ByteOffset 2 gives a count of 6.
                int count = dataBytes.Count != null ? (int)dataBytes.Count : srcData.Length - dataBytes.ByteOffset;
                bool allIgnore = true;
                // When IgnoreValue is set and every byte in the range equals it (after masking, if
                // a Mask is set), the copy is skipped and the destination is left untouched.
                if (dataBytes.IgnoreValue != null)
                {
                    for (int i = dataBytes.ByteOffset; i < dataBytes.ByteOffset + count; i++)
                    {
                        if (dataBytes.Mask != null)
                        {
                            if ((srcData[i] & dataBytes.Mask) != dataBytes.IgnoreValue) { allIgnore = false; }
                        }
                        else if (srcData[i] != dataBytes.IgnoreValue)
                        {
                            allIgnore = false;
                            break;
                        }
                    }
                }
                else { allIgnore = false; }

                if (!allIgnore)
                {
                    // The destination grows to fit the target range: a 4-byte destination with
                    // TargetByteOffset 2 and count 6 becomes 8 bytes, with the original 4 bytes
                    // kept.
                    int requiredLength = dataBytes.TargetByteOffset + count;
                    byte[] newData = new byte[destData.Length > requiredLength ? destData.Length : requiredLength];
                    Array.Copy(destData, 0, newData, 0, destData.Length);

                    if (dataBytes.Mask == null)
                    {
                        Array.Copy(srcData, dataBytes.ByteOffset, newData, dataBytes.TargetByteOffset, count);
                    }
                    else
                    {
                        // Keeps destination bits outside Mask and takes source bits inside it:
                        // destination 0xA5, source 0x3C and mask 0x0F give 0xA0 | 0x0C = 0xAC.
                        int srcOffset = dataBytes.ByteOffset;
                        int destOffset = dataBytes.TargetByteOffset;
                        while (srcOffset < dataBytes.ByteOffset + count)
                        {
                            newData[destOffset] = (byte)((newData[destOffset] & ~dataBytes.Mask) | (srcData[srcOffset] & dataBytes.Mask));
                            srcOffset++; destOffset++;
                        }
                    }
                    // The resized buffer replaces the destination's value.
                    destination.SetValue(newData);
                }
            }
        }

        /// <summary>
        /// Writes a single byte without growing the destination, so TargetByteOffset must be below
        /// its current length or indexing throws.
        /// </summary>
        private void OpCopyByte(DataByte dataByte, IValue source, IValue destination)
        {
            lock (_pgnDataLock)
            {
                byte b = source.GetByte();
                byte[] destBytes = destination.GetBytes();
                destBytes[dataByte.TargetByteOffset] = b;
                destination.SetValue(destBytes);
            }
        }
        #endregion
        #region Nested Classes
        /// <summary>
        /// Per-controller configuration plus the tick at which each timer, by name, last fired.
        /// </summary>
        class ControllerState
        {
            public ControllerData Data { get; set; }
            public Dictionary<string, int> LastTimerTick { get; private set; } = new Dictionary<string, int>();
        }
        #endregion
    }
}

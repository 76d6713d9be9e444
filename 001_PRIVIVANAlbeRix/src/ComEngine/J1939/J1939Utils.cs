using System;
using System.Collections.Generic;
using System.Threading;
using PRIVIVAN.AlbeRix.Base;

namespace PRIVIVAN.AlbeRix.ComEngine.J1939 {
    /// <summary>
    /// Helpers for request/response exchanges on a J1939 engine.
    /// </summary>
    public static class J1939Utils {
        /// <summary>
        /// The state of one exchange, handed to its send and packet callbacks.
        /// </summary>
        public class WaitParams {
            public enum OpState { Timeout, Done }

            private readonly HashSet<int> _pgns = new HashSet<int>();
            private readonly Dictionary<string, object> _params = new Dictionary<string, object>();
            private readonly AutoResetEvent _event = new AutoResetEvent(false);

            public OpState? State { get; private set; }

            internal WaitParams(object result) {
                _params["Result"] = result;
            }

            /// <summary>
            /// Passes received packets of this PGN to the packet callback (for a PDU1 PGN, whatever
            /// the destination byte).
            /// </summary>
            public void EnablePgn(int pgn) {
                lock (_pgns)
                    _pgns.Add(pgn);
            }

            /// <summary>
            /// Waits until the packet callback calls Set.
            /// </summary>
            public bool Wait(int timeout) {
                return _event.WaitOne(timeout);
            }

            public void Set() {
                _event.Set();
            }

            public void SetState(OpState state) {
                State = state;
            }

            public object GetParam(string name) {
                object value;
                return _params.TryGetValue(name, out value) ? value : null;
            }

            internal bool IsEnabled(int pgn) {
                lock (_pgns) {
                    if (_pgns.Contains(pgn))
                        return true;
                    if (((pgn & 0xFF00) >> 8) <= 0xEF) {
                        foreach (var p in _pgns)
                            if ((p & 0x3FF00) == (pgn & 0x3FF00))
                                return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs send on a pool thread with the engine's received packets of the enabled PGNs going to
        /// onPacket. The returned Waitable completes with the "Result" parameter (a new T) when send
        /// leaves the state Done.
        /// </summary>
        public static Waitable<T> WaitResponse<T>(J1939Engine engine, Action<WaitParams> send, Action<J1939Packet, WaitParams> onPacket) where T : new() {
            var signal = new WaitableSignal<T>(new T());
            var waitable = new Waitable<T>(signal, null);
            var p = new WaitParams(signal.Result);

            EventHandler<J1939PacketReceivedEventArgs> handler = (s, e) => {
                if (p.IsEnabled(e.Packet.PGN))
                    onPacket(e.Packet, p);
            };

            ThreadPool.QueueUserWorkItem(state => {
                engine.PacketReceived += handler;
                try {
                    send(p);
                }
                catch (Exception) {
                    p.SetState(WaitParams.OpState.Timeout);
                }
                finally {
                    engine.PacketReceived -= handler;
                }

                if (p.State == WaitParams.OpState.Done) {
                    waitable.Result = Waitable<T>.WaitableResult.Complete;
                    signal.Signal.Set();
                }
                else {
                    waitable.Result = Waitable<T>.WaitableResult.Failed;
                }
            });

            return waitable;
        }
    }
}

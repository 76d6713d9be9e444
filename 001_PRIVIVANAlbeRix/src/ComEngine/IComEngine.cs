/*
 * IEngineFactory creates an engine for an owning IComLink. The engine takes raw bytes through
 * Send, raises ProtocolPacketReceived for incoming packets, and is disposable.
 */
using System;
using PRIVIVAN.AlbeRix.ComLinks;

namespace PRIVIVAN.AlbeRix.ComEngine {
    public interface IComEngine : IDisposable {
        event EventHandler<ProtocolPacketReceivedEventArg> ProtocolPacketReceived;

        void Send( byte[] data );
    }

    public interface IEngineFactory {
        IComEngine Create( IComLink owner );
    }
}

/*
 * Communication endpoint contract that connects from endpoint info and sends raw bytes, optionally
 * with a timeout, endpoint arguments or a message count. It receives a given number of bytes
 * within a timeout and can flush or clear what has been received. Incoming data and state changes
 * are reported through events. Commands return a result, and the endpoint is IDisposable, so
 * whoever creates it must dispose it.
 */
using System;
using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.EndPoints
{
    public interface IComEndPoint : IDisposable
    {
        event EventHandler<EndPointDataAvailableEventArgs> DataAvailable;

        event EventHandler<EndPointStateChangedArgs> EndPointStateChanged;

        EndPointState State { get; }

        int BytesAvailable { get; }

        void Connect(IEndPointInfo endPointInfo);

        void Disconnect();

        void Send(byte[] data);

        void Send(byte[] data, int timeout);

        void Send(EndPointArgs args, byte[] data);

        void Send(EndPointArgs args, byte[] data, uint numMessages, uint timeout);

        byte[] Receive(int numBytes, int timeout);

        void FlushReceiveBuffers();

        IEndPointInfo GetEndPointInfo(IDictionary<string, string> parameters);

        IEndPointCommandResult SendCommand(IEndPointCommand command);

        void ClearRxQueue();
    }
}

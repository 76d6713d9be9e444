/*
 * Defines a device connection. Connect attaches it to an IEndPointInfo, and Send takes either
 * IComLinkData or raw bytes. Incoming traffic and status come through the DataReceived and
 * StatusReceived events. SendAndWait combines a send with a wait, bounded by a timeout, for a
 * reply that an optional predicate picks out. The link also gives access to protocol engines by
 * type, to its capabilities, to endpoint commands, to its receive and transmit queues, and to a
 * lock handle.
 */
using System;
using System.Collections.Generic;
using static PRIVIVAN.AlbeRix.Base.Lock;
using PRIVIVAN.AlbeRix.ComEngine;
using PRIVIVAN.AlbeRix.EndPoints;

namespace PRIVIVAN.AlbeRix.ComLinks {
    public interface IComLink {
        event EventHandler<ComLinkDataEventArgs> DataReceived;
        /// <summary>
        /// Occurs when data is sent.
        /// </summary>
        event EventHandler<ComLinkDataEventArgs> DataSent;
        event EventHandler<ComLinkStatusEventArgs> StatusReceived;

        DeviceState State { get; }

        bool SendAndWaitThrowOnFail { get; set; }

        IEndPointInfo ConnectedEndPoint { get; }

        void Connect( IEndPointInfo endPoint );
        void Disconnect();
        void Send( IComLinkData data );
        void Send( params byte[] data );
        /// <summary>
        /// Both SendAndWait overloads share the same optional parameters: predicate defaults to
        /// null and throwOnTimeout to true, so a call that leaves them out passes throwOnTimeout =
        /// true.
        /// </summary>
        IComLinkData SendAndWait( IComLinkData data, int timeout, Func<IComLinkData, bool> predicate = null
            , bool throwOnTimeout = true );
        IComLinkData SendAndWait( byte[] data, int timeout, Func<IComLinkData, bool> predicate = null
            , bool throwOnTimeout = true );

        bool RebootDevice( int timeout = 1500 );

        DeviceStatus GetDeviceStatus( int timeout = 300 );

        T GetProtocolEngine<T>() where T : class, IComEngine;

        IComEngine GetProtocolEngine( Type t );

        IList<IComLinkCaps> GetCapabilities();
        IEndPointCommandResult SendEndPointCommand( IEndPointCommand command );

        void ClearRxQueue();
        void EnableTxMsgQueue( int delayBetweenMsgs );
        /// <summary>
        /// LockHandle comes from PRIVIVAN.AlbeRix.Base.Lock, which is imported with using static.
        /// </summary>
        LockHandle Lock();
    }
}

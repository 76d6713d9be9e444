using System;

namespace PRIVIVAN.AlbeRix.EndPoints
{
    /// <summary>
    /// Raised when an endpoint has received data; Data holds the bytes when the endpoint passes them,
    /// otherwise the bytes wait in the endpoint's buffer for Receive.
    /// </summary>
    public class EndPointDataAvailableEventArgs : EventArgs
    {
        public byte[] Data { get; private set; }

        public EndPointDataAvailableEventArgs()
        {
        }

        public EndPointDataAvailableEventArgs(byte[] data)
        {
            Data = data;
        }
    }
}

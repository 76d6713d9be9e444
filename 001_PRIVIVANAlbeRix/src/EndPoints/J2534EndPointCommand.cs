using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.EndPoints
{
    /// <summary>
    /// Send arguments for the J2534 endpoint: the protocol of the message and, when given, the bytes
    /// to send instead of the data.
    /// </summary>
    public class J2534EndPointCommand : EndPointArgs
    {
        public uint Protocol { get; set; }

        public IList<byte> Mask { get; set; }
    }
}

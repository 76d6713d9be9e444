/*
 * Defines an exception for J1939 protocol failures that can carry the offending packet, with each
 * constructor passing its message, inner exception or serialized state to AlbeRixException.
 */
using System;
using System.Runtime.Serialization;
using PRIVIVAN.AlbeRix.Base;

namespace PRIVIVAN.AlbeRix.ComEngine.J1939
{
    public class J1939Exception : AlbeRixException
    {
        /// <summary>
        /// Null unless the message-and-packet constructor supplied it or a caller set it later.
        /// </summary>
        public J1939Packet SourcePacket { get; set; }
        public J1939Exception() : 
							base()
        {
        }

        public J1939Exception(string message) : 
							base(message)
        {
        }

        public J1939Exception(string message, J1939Packet packet) :
                            base(message)
        {
            this.SourcePacket = packet;
        }

        /// <summary>
        /// Rebuilds the exception from serialized data by passing everything to the base class.
        /// </summary>
        public J1939Exception(SerializationInfo info, StreamingContext context) : 
							base(info, context)
        {
        }

        public J1939Exception(string message, System.Exception innerException) : 
							base(message, innerException)
        {
        }

    }
}

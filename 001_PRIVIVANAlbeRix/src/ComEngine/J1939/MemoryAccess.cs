using System;
using System.Threading;
using static PRIVIVAN.AlbeRix.Logging.Log;

namespace PRIVIVAN.AlbeRix.ComEngine.J1939 {
    public class MemoryAccess {

        internal event Action<DM15> Response;

        /// <summary>
        /// Binary array of memory to be accessed
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// Destination of the request (where the packets are sent to)
        /// </summary>
        public byte Destination { get; set; }

        /// <summary>
        /// Origin of the request (where the packets are sent from)
        /// </summary>
        public byte Source { get; set; }

        /// <summary>
        /// Status of the memory access
        /// </summary>
        public MemoryAccessStatus Status { get; set; }

        /// <summary>
        /// Memory access command
        /// </summary>
        public MemoryAccessCommand Command { get; set; }

        /// <summary>
        /// Memory access pointer type
        /// </summary>
        public MemoryAccessPointerType Type { get; set; }

        /// <summary>
        /// Memory access pointer
        /// </summary>
        public int Pointer { get; set; }

        /// <summary>
        /// Memory access pointer extension (bits 27-24)
        /// </summary>
        public byte PointerExtension { get; set; }

        /// <summary>
        /// Signal when memory access operation is complete
        /// </summary>
        internal ManualResetEvent OnComplete { get; set; }

        /// <summary>
        /// Packet received in response to the memory access request
        /// </summary>
        public J1939Packet ResponsePacket { get; set; }

        /// <summary>
        /// Exception, if one was encountered in the response
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// Last response message
        /// 0x0: Operation Complete
        /// 0x1: Operation Not Supported or Available
        /// 0x2: Operation Failed
        /// 0x3: Operation Pending
        /// 0xF: N/A
        /// </summary>
        public long LastResponse { get; set; }


        public MemoryAccess()
        {
            OnComplete = new ManualResetEvent(false);
        }

        public MemoryAccess(MemoryAccessCommand command, MemoryAccessPointerType type, int pointer, byte pointerExtension, byte[] data, byte source, byte dest) {
            Command = command;
            Type = type;
            Pointer = pointer;
            PointerExtension = pointerExtension;
            Data = data;
            Source = source;
            Destination = dest;

            OnComplete = new ManualResetEvent(false);
        }

        internal void OnResponse(DM15 dm15) {
            try {
                var handler = Response;
                if (handler != null) handler(dm15);
            }
            catch (Exception ex) {
                AppLog.ErrorException("OnResponse event handler failed during memory access operation.", ex);
            }
        }
    }
}

/*
 * Holds two plain data types for a J2534 link. The first is a message record carrying the
 * protocol, receive status, transmit flags, timestamp, extra-data index, payload bytes and raw
 * device bytes. The second is a command describing a message filter to start. Both only store what
 * they are given; nothing is checked or converted here.
 */
using System.Collections.Generic;
using PRIVIVAN.AlbeRix.API.J2534;
using PRIVIVAN.AlbeRix.EndPoints;

namespace PRIVIVAN.AlbeRix.ComLinks.J2534
{
    public class J2534LinkData : IComLinkData
    {
        public J2534API.ProtocolId Protocol { get; set; }
        public J2534API.RxStatusBit RxStatus { get; set; }
        public J2534API.TxFlagsBit TxStatus { get; set; }
        public uint TimeStamp { get; set; }
        public int ExtraDataIndex { get; set; }
        public byte[] Data { get; set; }
        public byte[] DeviceData { get; set; }

        /// <summary>
        /// Copies each argument into its property as given. The arrays are stored by reference, so
        /// later changes by the caller show through.
        /// </summary>
        public J2534LinkData( J2534API.ProtocolId protocol, J2534API.RxStatusBit rxStatus, J2534API.TxFlagsBit txStatus, uint timestamp, int extraDataIndex, byte[] data, byte[] deviceData )
        {
            DeviceData = deviceData;
            Protocol = protocol;
            RxStatus = rxStatus;
            TxStatus = txStatus;
            TimeStamp = timestamp;
            ExtraDataIndex = extraDataIndex;
            Data = data;
        }

        public J2534LinkData() { }


    }

    public class J2534EndPointCommand_StartMsgFilter : IEndPointCommand
    {
        public J2534EndPointCommand_StartMsgFilter() { }
        /// <summary>
        /// Stores the three byte lists as given, without checking their lengths against each other.
        /// </summary>
        public J2534EndPointCommand_StartMsgFilter( J2534API.ProtocolId protocol, J2534API.FilterType filter, IList<byte> mask, IList<byte> pattern, IList<byte> flowControlFilter )
        {
            Protocol = protocol;
            FilterType = filter;
            Mask = mask;
            Pattern = pattern;
            FlowControlFilter = flowControlFilter;
        }

        /// <summary>
        /// Fixed at 0 for every instance, whatever the protocol or filter type.
        /// </summary>
        public int Id { get { return 0; } }

        public J2534API.ProtocolId Protocol { get; set; }
        public J2534API.FilterType FilterType { get; set; }
        public IList<byte> Mask { get; set; }
        public IList<byte> Pattern { get; set; }
        public IList<byte> FlowControlFilter { get; set; }
    }
}

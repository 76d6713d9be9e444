using System;
using System.Collections.Generic;
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using PRIVIVAN.AlbeRix.ComLinks;
using PRIVIVAN.AlbeRix.Helpers;

namespace PRIVIVAN.AlbeRix.ComEngine.CAN
{
    public class CANEngine : BaseComEngine
    {
        public event EventHandler<CANPacketReceivedEventArgs> PacketReceived;

        public bool PadFrames { get; set; }
        private byte[] _padFrame;
        private byte _paddingByte = 0xFF;
        public byte PaddingByte
        {
            get { return _paddingByte; }
            set
            {
                _paddingByte = value;
                _padFrame = null;
            }
        }

        protected CANEngine(ICANLink link) : base(link ?? throw new ArgumentException("The specified communications link cannot be used because it does not support the ICANLink interface"))
        {
            _link = link;
        }

        static CANEngine()
        {
            EngineStarter.Register(typeof(CANEngine), new CANEngineFactory());
        }

        /// <summary>
        /// Add an ID filter to the communication link (standard packets only).
        /// </summary>
        /// <param name="mask">The mask to use</param>
        public void FilterStandardID(uint mask)
        {
            (_link as ICANLink).FilterStandardId(mask);
        }

        /// <summary>
        /// Transmit a CAN packet.
        /// </summary>
        /// <param name="packet">The CANPacket to transmit</param>
        public void Send(CANPacket packet)
        {
            var data = packet.Data;
            if (_padFrame == null)
            {
                _padFrame = new byte[]
                {
                    PaddingByte, PaddingByte, PaddingByte, PaddingByte, PaddingByte, PaddingByte, PaddingByte, PaddingByte
                };
            }

            if (PadFrames && data.Length < 8)
            {
                data = new byte[8];
                Array.Copy(packet.Data, 0, data, 0, packet.Data.Length);
                Array.Copy(_padFrame, packet.Data.Length, data, packet.Data.Length, 8 - packet.Data.Length);
                packet.Data = data;
            }

            (_link as ICANLink).Send(packet);
        }

        /// <summary>
        /// Transmit a collection of CAN packets.
        /// </summary>
        /// <param name="packets">The packets to transmit</param>
        public void Send(List<CANPacket> packets)
        {
            foreach (var packet in packets)
            {
                var data = packet.Data;
                if (_padFrame == null)
                {
                    _padFrame = new byte[]
                    {
                        PaddingByte, PaddingByte, PaddingByte, PaddingByte, PaddingByte, PaddingByte, PaddingByte, PaddingByte
                    };
                }

                if (PadFrames && data.Length < 8)
                {
                    data = new byte[8];
                    Array.Copy(packet.Data, 0, data, 0, packet.Data.Length);
                    Array.Copy(_padFrame, packet.Data.Length, data, packet.Data.Length, 8 - packet.Data.Length);
                    packet.Data = data;
                }
            }

            (_link as ICANLink).Send(packets);
        }

        /// <summary>
        /// Transmit a CAN packet using a given standard ID.
        /// </summary>
        /// <param name="standardId">The standard ID to transmit on</param>
        /// <param name="data">The data to transmit</param>
        public void Send(short standardId, params byte[] data)
        {
            var newFrame = data;
            if (_padFrame == null)
            {
                _padFrame = new byte[]
                {
                    PaddingByte, PaddingByte, PaddingByte, PaddingByte, PaddingByte, PaddingByte, PaddingByte, PaddingByte
                };
            }

            if (PadFrames && data.Length < 8)
            {
                newFrame = new byte[8];
                Array.Copy(data, 0, newFrame, 0, data.Length);
                Array.Copy(_padFrame, 0, newFrame, data.Length, 8 - data.Length);
            }

            (_link as ICANLink).Send(new CANPacket(standardId, newFrame));
        }

        /// <summary>
        /// Transmit a CAN packet using a given extended ID.
        /// </summary>
        /// <param name="extendedId">The extended ID to transmit on</param>
        /// <param name="data">The data to transmit</param>
        public void Send(int extendedId, params byte[] data)
        {
            (_link as ICANLink).Send(new CANPacket(extendedId, data));
        }

        /// <summary>
        /// NOT SUPPORTED
        /// </summary>
        /// <param name="data"></param>
        /// <exception cref="NotSupportedException"></exception>
        public override void Send(byte[] data)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// What happens when a communications link receives data
        /// </summary>
        /// <param name="sender">The sender of the data</param>
        /// <param name="e">The event arguments</param>
        protected override void ComLinkDataReceived(object sender, ComLinkDataEventArgs e)
        {
            var packet = (_link as ICANLink).ExtractPacket(e.Data);
            if (packet != null)
            {
                OnCANPacketReceived(packet);
            }
        }

        protected virtual void OnCANPacketReceived(CANPacket packet)
        {
            if (PacketReceived != null)
            {
                PacketReceived(this, new CANPacketReceivedEventArgs(packet));
            }
        }

        private class CANEngineFactory : IEngineFactory
        {
            public IComEngine Create(IComLink owner)
            {
                return new CANEngine(owner as ICANLink);
            }
        }
    }
}

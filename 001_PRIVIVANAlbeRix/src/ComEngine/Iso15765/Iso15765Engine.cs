/*
 * Implements ISO 15765 transport over a CAN engine. It builds single, first, consecutive and
 * flow-control frames, splits outgoing messages longer than one frame into segments, reassembles
 * incoming multi-frame messages and matches responses to requests. Iso15765Engine creates its own
 * CANEngine from the link, sends through it via _sendPacketAction and listens to its
 * PacketReceived event, keeping only frames whose identifier equals TargetCANIdentifier. The
 * nested Frames class holds the byte-level builders; the addressing properties bind one family of
 * them into the *Auto delegate fields, which the receive path uses to answer first frames with
 * flow control. A send with a positive timeout blocks in SendAndWait, which hands off with
 * ProcessPacket on the receive thread through _syncRoot and two events, so the sender reads each
 * response before the receiver moves on.
 */
using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.ComEngine.CAN;
using PRIVIVAN.AlbeRix.Helpers;
using PRIVIVAN.AlbeRix.Logging;
using NLog;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PRIVIVAN.AlbeRix.ComEngine.Iso15765
{
    /// <summary>
    /// Instances are obtained through the factory that the static constructor registers with
    /// EngineStarter, because the only constructor is private.
    /// </summary>
    public class Iso15765Engine : BaseComEngine
    {
        /// <summary>
        /// Factory handed to EngineStarter so the engine can be made from a generic link.
        /// </summary>
        private class Iso15765EngineFactory : IEngineFactory
        {
            #region IEngineFactory

            /// <summary>
            /// The owner is cast with 'as', so a link that is not an ICANLink reaches the
            /// constructor as null.
            /// </summary>
            public IComEngine Create(ComLinks.IComLink owner)
            {
                return new Iso15765Engine(owner as CAN.ICANLink);
            }

            #endregion IEngineFactory
        }

        /// <summary>
        /// Byte-level frame builders. They read addressing, padding and the network address type
        /// from the owning engine, so a change to those properties affects every frame built
        /// afterwards.
        /// </summary>
        private class Frames
        {
            public Frames(Iso15765Engine outer)
            {
                this._outer = outer;
            }

            /// <summary>
            /// Keeps only the low nibble, which is both the frame type 0 and the length. For
            /// example, 5 gives 0x05, while 16 gives 0x00 because the higher bits are masked away.
            /// </summary>
            public byte MakeSingleFramePci(int singleFrameDataLength)
            {
                return (byte)(singleFrameDataLength & 0x0000000F);
            }

            /// <summary>
            /// Masks the length to 12 bits and adds type 1 in the top nibble of a 16-bit value. For
            /// example, 20 gives 0x1014, which is later split into the bytes 0x10 and 0x14.
            /// </summary>
            public int MakeFirstFramePci(int firstFrameDataLength)
            {
                return (firstFrameDataLength & 0x00000FFF) + 0x00001000;
            }

            /// <summary>
            /// The sequence number wraps modulo 16 under type nibble 2. For example, 3 gives 0x23
            /// and 17 gives 0x21.
            /// </summary>
            public byte MakeConsecutiveFramePci(byte sequenceNumber)
            {
                return (byte)((sequenceNumber & 0x0000000F) + 0x00000020);
            }

            /// <summary>
            /// Packs three PCI bytes into one int: 0x30 plus the status, then the block size, then
            /// stmin. For example, a status of 1 with block size 8 and stmin 20 gives 0x310814. A
            /// status above 15 would carry into the type nibble.
            /// </summary>
            public int MakeFlowControlPci(FlowStatus flowStatus, byte blockSize, byte stmin)
            {
                return ((int)flowStatus << 16) +
                        (blockSize << 8) +
                        stmin +
                        0x00300000;
            }

            /// <summary>
            /// Fixed addressing puts both addresses into a 29-bit identifier. With target 0x10 and
            /// source 0xF1 on a physical network it becomes 0x18DA10F1; on a functional network it
            /// becomes 0x18DB10F1.
            /// </summary>
            public Iso15765Packet CreateFirstFrame(byte targetAddress, byte sourceAddress,
                params byte[] data)
            {
                int pci = MakeFirstFramePci(data.Length);
                // The two PCI bytes are written high byte first, ahead of the payload.
                CANPacket cp =
                    new CANPacket(this._outer.NetworkAddressType == NetworkTargetAddressType.Functional ?
                    0x18DB0000 + (targetAddress << 8) + sourceAddress :
                    0x18DA0000 + (targetAddress << 8) + sourceAddress,
                        this.CreateCANData(data,
                            new byte[] { (byte)((pci >> 8) & 0xFF), (byte)(pci & 0xFF) }));
                return new Iso15765Packet(this._outer, PduType.FirstFrame, cp);
            }

            /// <summary>
            /// The int and short overloads differ only in which CANPacket constructor receives the
            /// identifier. The 29Bit wrappers reach the int overloads and the 11Bit wrappers reach
            /// the short ones.
            /// </summary>
            public Iso15765Packet CreateFirstFrame(int canIdentifier, params byte[] data)
            {
                int pci = MakeFirstFramePci(data.Length);
                CANPacket cp =
                    new CANPacket(canIdentifier,
                        this.CreateCANData(data,
                            new byte[] { (byte)((pci >> 8) & 0xFF), (byte)(pci & 0xFF) }));
                return new Iso15765Packet(this._outer, PduType.FirstFrame, cp);
            }

            public Iso15765Packet CreateFirstFrame(short canIdentifier, params byte[] data)
            {
                int pci = MakeFirstFramePci(data.Length);
                CANPacket cp =
                    new CANPacket(canIdentifier,
                        this.CreateCANData(data,
                            new byte[] { (byte)((pci >> 8) & 0xFF), (byte)(pci & 0xFF) }));
                return new Iso15765Packet(this._outer, PduType.FirstFrame, cp);
            }

            /// <summary>
            /// The byte prefixed before the PCI is the engine's TargetAddress property, so the data
            /// begins [address, PCI high, PCI low].
            /// </summary>
            public Iso15765Packet CreateFirstFrame(short canIdentifier, byte targetAddress, params byte[] data)
            {
                int pci = MakeFirstFramePci(data.Length);
                CANPacket cp =
                    new CANPacket(canIdentifier,
                        this.CreateCANData(data,
                            new byte[] { this._outer.TargetAddress, (byte)((pci >> 8) & 0xFF), (byte)(pci & 0xFF) }));
                return new Iso15765Packet(this._outer, PduType.FirstFrame, cp);
            }

            public Iso15765Packet CreateFirstFrame(int canIdentifier, byte targetAddress, params byte[] data)
            {
                int pci = MakeFirstFramePci(data.Length);
                CANPacket cp =
                    new CANPacket(canIdentifier,
                        this.CreateCANData(data,
                            new byte[] { this._outer.TargetAddress, (byte)((pci >> 8) & 0xFF), (byte)(pci & 0xFF) }));
                return new Iso15765Packet(this._outer, PduType.FirstFrame, cp);
            }

            /// <summary>
            /// The mixed-format builders use the 0x18CD and 0x18CE prefixes in place of 0x18DB and
            /// 0x18DA. They put the given address extension before the PCI.
            /// </summary>
            public Iso15765Packet CreateFirstFrame(byte targetAddress, byte sourceAddress,
                byte addressExtension, params byte[] data)
            {
                int pci = MakeFirstFramePci(data.Length);
                CANPacket cp =
                    new CANPacket(this._outer.NetworkAddressType == NetworkTargetAddressType.Functional ?
                    0x18CD0000 + (targetAddress << 8) + sourceAddress :
                    0x18CE0000 + (targetAddress << 8) + sourceAddress,
                        this.CreateCANData(data,
                            new byte[] { addressExtension,
                        (byte)((pci >> 8) & 0xFF), (byte)(pci & 0xFF) }));
                return new Iso15765Packet(this._outer, PduType.FirstFrame, cp);
            }

            /// <summary>
            /// The payload follows one PCI byte. Its length must fit the low nibble, or the encoded
            /// length wraps.
            /// </summary>
            public Iso15765Packet CreateSingleFrame(byte targetAddress, byte sourceAddress, params byte[] data)
            {
                byte pci = MakeSingleFramePci(data.Length);
                CANPacket cp =
                    new CANPacket(this._outer.NetworkAddressType == NetworkTargetAddressType.Functional ?
                    0x18DB0000 + (targetAddress << 8) + sourceAddress :
                    0x18DA0000 + (targetAddress << 8) + sourceAddress,
                        this.CreateCANData(data, new byte[] { pci }));
                return new Iso15765Packet(this._outer, PduType.SingleFrame, cp);
            }

            public Iso15765Packet CreateSingleFrame(int canIdentifier, params byte[] data)
            {
                byte pci = MakeSingleFramePci(data.Length);
                CANPacket cp =
                    new CANPacket(canIdentifier, this.CreateCANData(data, new byte[] { pci }));
                return new Iso15765Packet(this._outer, PduType.SingleFrame, cp);
            }

            public Iso15765Packet CreateSingleFrame(short canIdentifier, params byte[] data)
            {
                byte pci = MakeSingleFramePci(data.Length);
                CANPacket cp =
                    new CANPacket(canIdentifier, this.CreateCANData(data, new byte[] { pci }));
                return new Iso15765Packet(this._outer, PduType.SingleFrame, cp);
            }

            public Iso15765Packet CreateSingleFrame(short canIdentifier, byte targetAddress, params byte[] data)
            {
                byte pci = MakeSingleFramePci(data.Length);
                CANPacket cp =
                    new CANPacket(canIdentifier, this.CreateCANData(data, new byte[] { this._outer.TargetAddress, pci }));
                return new Iso15765Packet(this._outer, PduType.SingleFrame, cp);
            }

            public Iso15765Packet CreateSingleFrame(int canIdentifier, byte targetAddress, params byte[] data)
            {
                byte pci = MakeSingleFramePci(data.Length);
                CANPacket cp =
                    new CANPacket(canIdentifier, this.CreateCANData(data, new byte[] { this._outer.TargetAddress, pci }));
                return new Iso15765Packet(this._outer, PduType.SingleFrame, cp);
            }

            /// <summary>
            /// Same identifier choice as the mixed first frame, with a single PCI byte after the
            /// extension byte.
            /// </summary>
            public Iso15765Packet CreateSingleFrame(byte targetAddress, byte sourceAddress,
                byte addressExtension, params byte[] data)
            {
                byte pci = MakeSingleFramePci(data.Length);
                CANPacket cp =
                    new CANPacket(this._outer.NetworkAddressType == NetworkTargetAddressType.Functional ?
                    0x18CD0000 + (targetAddress << 8) + sourceAddress :
                     0x18CE0000 + (targetAddress << 8) + sourceAddress,
                        this.CreateCANData(data, new byte[] { addressExtension, pci }));
                return new Iso15765Packet(this._outer, PduType.SingleFrame, cp);
            }

            /// <summary>
            /// The parameterless-address wrappers below read addressing from the engine at the
            /// moment of the call. Their signatures match the private delegate types so they can be
            /// bound into the *Auto fields.
            /// </summary>
            public Iso15765Packet CreateSingleFrameNormalFixed(params byte[] data)
            {
                return this.CreateSingleFrame(this._outer.TargetAddress, this._outer.SourceAddress,
                    data);
            }

            /// <summary>
            /// The int overload is passed the whole CANIdentifier.
            /// </summary>
            public Iso15765Packet CreateSingleFrameNormal29Bit(params byte[] data)
            {
                return this.CreateSingleFrame(this._outer.CANIdentifier,
                    data);
            }

            /// <summary>
            /// The cast to short keeps only the low 16 bits of CANIdentifier.
            /// </summary>
            public Iso15765Packet CreateSingleFrameNormal11Bit(params byte[] data)
            {
                return this.CreateSingleFrame((short)this._outer.CANIdentifier,
                    data);
            }

            /// <summary>
            /// Passes TargetAddress through the extended-address overload, which prefixes it to the
            /// frame data.
            /// </summary>
            public Iso15765Packet CreateSingleFrameExtended29Bit(params byte[] data)
            {
                return this.CreateSingleFrame(this._outer.CANIdentifier,
                    this._outer.TargetAddress,
                    data);
            }

            public Iso15765Packet CreateSingleFrameExtended11Bit(params byte[] data)
            {
                return this.CreateSingleFrame((short)this._outer.CANIdentifier,
                    this._outer.TargetAddress,
                    data);
            }

            /// <summary>
            /// The mixed wrappers always pass 0x00 as the address extension, not the engine's
            /// AddressExtension property.
            /// </summary>
            public Iso15765Packet CreateSingleFrameMixed(params byte[] data)
            {
                return this.CreateSingleFrame(
                    this._outer.TargetAddress,
                    this._outer.SourceAddress,
                    0x00,
                    data);
            }


            /// <summary>
            /// The first-frame wrappers mirror the single-frame wrappers one for one, so each
            /// addressing mode has a matching pair.
            /// </summary>
            public Iso15765Packet CreateFirstFrameNormalFixed(params byte[] data)
            {
                return this.CreateFirstFrame(this._outer.TargetAddress,
                    this._outer.SourceAddress,
                    data);
            }

            public Iso15765Packet CreateFirstFrameNormal29Bit(params byte[] data)
            {
                return this.CreateFirstFrame(this._outer.CANIdentifier,
                    data);
            }

            public Iso15765Packet CreateFirstFrameNormal11Bit(params byte[] data)
            {
                return this.CreateFirstFrame((short)this._outer.CANIdentifier,
                    data);
            }

            public Iso15765Packet CreateFirstFrameExtended29Bit(params byte[] data)
            {
                return this.CreateFirstFrame(this._outer.CANIdentifier,
                    this._outer.TargetAddress,
                    data);
            }

            public Iso15765Packet CreateFirstFrameExtended11Bit(params byte[] data)
            {
                return this.CreateFirstFrame((short)this._outer.CANIdentifier,
                    this._outer.TargetAddress,
                    data);
            }

            public Iso15765Packet CreateFirstFrameMixed(params byte[] data)
            {
                return this.CreateFirstFrame(this._outer.TargetAddress,
                    this._outer.SourceAddress,
                    0x00,
                    data);
            }

            /// <summary>
            /// The sequence number passes through MakeConsecutiveFramePci, so callers can hand in
            /// an unmasked counter.
            /// </summary>
            public Iso15765Packet CreateConsecutiveFrame(byte sequenceNumber,
                byte targetAddress, byte sourceAddress, params byte[] data)
            {
                byte pci = MakeConsecutiveFramePci(sequenceNumber);
                CANPacket cp =
                    new CANPacket(this._outer.NetworkAddressType == NetworkTargetAddressType.Functional ?
                    0x18DB0000 + (targetAddress << 8) + sourceAddress :
                    0x18DA0000 + (targetAddress << 8) + sourceAddress,
                        this.CreateCANData(data, new byte[] { pci }));
                return new Iso15765Packet(this._outer, PduType.ConsecutiveFrame, cp);
            }

            public Iso15765Packet CreateConsecutiveFrame(byte sequenceNumber,
                int canIdentifier, params byte[] data)
            {
                byte pci = MakeConsecutiveFramePci(sequenceNumber);
                CANPacket cp =
                    new CANPacket(canIdentifier, this.CreateCANData(data, new byte[] { pci }));
                return new Iso15765Packet(this._outer, PduType.ConsecutiveFrame, cp);
            }

            public Iso15765Packet CreateConsecutiveFrame(byte sequenceNumber,
                short canIdentifier, params byte[] data)
            {
                byte pci = MakeConsecutiveFramePci(sequenceNumber);
                CANPacket cp =
                    new CANPacket(canIdentifier, this.CreateCANData(data, new byte[] { pci }));
                return new Iso15765Packet(this._outer, PduType.ConsecutiveFrame, cp);
            }

            public Iso15765Packet CreateConsecutiveFrame(byte sequenceNumber,
                short canIdentifier, byte targetAddress, params byte[] data)
            {
                byte pci = MakeConsecutiveFramePci(sequenceNumber);
                CANPacket cp =
                    new CANPacket(canIdentifier, this.CreateCANData(data, new byte[] { this._outer.TargetAddress, pci }));
                return new Iso15765Packet(this._outer, PduType.ConsecutiveFrame, cp);
            }

            public Iso15765Packet CreateConsecutiveFrame(byte sequenceNumber,
                int canIdentifier, byte targetAddress, params byte[] data)
            {
                byte pci = MakeConsecutiveFramePci(sequenceNumber);
                CANPacket cp =
                    new CANPacket(canIdentifier, this.CreateCANData(data, new byte[] { this._outer.TargetAddress, pci }));
                return new Iso15765Packet(this._outer, PduType.ConsecutiveFrame, cp);
            }

            public Iso15765Packet CreateConsecutiveFrame(byte sequenceNumber,
                byte targetAddress, byte sourceAddress, byte addressExtension, params byte[] data)
            {
                byte pci = MakeConsecutiveFramePci(sequenceNumber);
                CANPacket cp =
                    new CANPacket(this._outer.NetworkAddressType == NetworkTargetAddressType.Functional ?
                    0x18CD0000 + (targetAddress << 8) + sourceAddress :
                    0x18CE0000 + (targetAddress << 8) + sourceAddress,
                        this.CreateCANData(data, new byte[] { addressExtension, pci }));
                return new Iso15765Packet(this._outer, PduType.ConsecutiveFrame, cp);
            }

            /// <summary>
            /// The flow-control data is PCI plus five 0x55 bytes, eight bytes in total, so
            /// CreateCANData adds no padding even when PadData is set.
            /// </summary>
            public Iso15765Packet CreateFlowControlFrame(byte targetAddress, byte sourceAddress,
                FlowStatus flowStatus, byte blockSize, byte stmin)
            {
                int pci = this.MakeFlowControlPci(flowStatus, blockSize, stmin);
                // Functional networks use the 0x18DB prefix and physical networks use 0x18DA, as
                // in the other fixed-address builders.
                CANPacket cp =
                    new CANPacket(this._outer.NetworkAddressType == NetworkTargetAddressType.Functional ?
                    0x18DB0000 + (targetAddress << 8) + sourceAddress :
                    0x18DA0000 + (targetAddress << 8) + sourceAddress,
                        this.CreateCANData(Array.Empty<byte>(),
                            new byte[] {
                                (byte)((pci >> 16) & 0xFF),
                                (byte)((pci >> 8) & 0xFF),
                                (byte)(pci & 0xFF),
                                0x55,0x55,0x55,0x55,0x55
                            }));
                return new Iso15765Packet(this._outer, PduType.FlowControl, cp);
            }

            /// <summary>
            /// Only the three PCI bytes are passed here, so a full eight-byte frame depends on
            /// PadData or on padding done by the CAN engine.
            /// </summary>
            public Iso15765Packet CreateFlowControlFrame(int canIdentifier,
                FlowStatus flowStatus, byte blockSize, byte stmin)
            {
                int pci = MakeFlowControlPci(flowStatus, blockSize, stmin);
                CANPacket cp =
                    new CANPacket(canIdentifier, this.CreateCANData(Array.Empty<byte>(),
                            new byte[] {
                                (byte)((pci >> 16) & 0xFF),
                                (byte)((pci >> 8) & 0xFF),
                                (byte)(pci & 0xFF)
                            }));
                return new Iso15765Packet(this._outer, PduType.FlowControl, cp);
            }

            /// <summary>
            /// This 11-bit overload appends the same five 0x55 bytes as the fixed-address variant.
            /// </summary>
            public Iso15765Packet CreateFlowControlFrame(short canIdentifier,
               FlowStatus flowStatus, byte blockSize, byte stmin)
            {
                int pci = MakeFlowControlPci(flowStatus, blockSize, stmin);
                CANPacket cp =
                    new CANPacket(canIdentifier, this.CreateCANData(Array.Empty<byte>(),
                            new byte[] {
                                (byte)((pci >> 16) & 0xFF),
                                (byte)((pci >> 8) & 0xFF),
                                (byte)(pci & 0xFF),
                                0x55,0x55,0x55,0x55,0x55
                            }));
                return new Iso15765Packet(this._outer, PduType.FlowControl, cp);
            }

            /// <summary>
            /// The targetAddress argument is written before the three PCI bytes, giving four bytes
            /// before any padding.
            /// </summary>
            public Iso15765Packet CreateFlowControlFrame(short canIdentifier, byte targetAddress,
                FlowStatus flowStatus, byte blockSize, byte stmin)
            {
                int pci = MakeFlowControlPci(flowStatus, blockSize, stmin);
                CANPacket cp =
                    new CANPacket(canIdentifier,
                        this.CreateCANData(Array.Empty<byte>(),
                        new byte[] {
                            targetAddress,
                            (byte)((pci >>16) & 0x0000FF),
                            (byte)((pci>>8) & 0x0000FF),
                            (byte)(pci & 0x0000FF)
                        }));
                return new Iso15765Packet(this._outer, PduType.FlowControl, cp);
            }

            public Iso15765Packet CreateFlowControlFrame(int canIdentifier, byte targetAddress,
                FlowStatus flowStatus, byte blockSize, byte stmin)
            {
                int pci = MakeFlowControlPci(flowStatus, blockSize, stmin);
                CANPacket cp =
                    new CANPacket(canIdentifier,
                        this.CreateCANData(Array.Empty<byte>(),
                        new byte[] {
                            targetAddress,
                            (byte)((pci >>16) & 0x0000FF),
                            (byte)((pci>>8) & 0x0000FF),
                            (byte)(pci & 0x0000FF)
                        }));
                return new Iso15765Packet(this._outer, PduType.FlowControl, cp);
            }

            /// <summary>
            /// The address extension precedes the three PCI bytes, and the identifier uses the
            /// mixed 0x18CD or 0x18CE prefix.
            /// </summary>
            public Iso15765Packet CreateFlowControlFrame(byte targetAddress, byte sourceAddress,
                byte addressExtension, FlowStatus flowStatus, byte blockSize, byte stmin)
            {
                int pci = MakeFlowControlPci(flowStatus, blockSize, stmin);
                CANPacket cp =
                    new CANPacket(this._outer.NetworkAddressType == NetworkTargetAddressType.Functional ?
                    0x18CD0000 + (targetAddress << 8) + sourceAddress :
                    0x18CE0000 + (targetAddress << 8) + sourceAddress,
                        this.CreateCANData(Array.Empty<byte>(),
                            new byte[] { addressExtension,
                                (byte)((pci >> 16) & 0xFF),
                                (byte)((pci >> 8) & 0xFF),
                                (byte)(pci & 0xFF)}));
                return new Iso15765Packet(this._outer, PduType.FlowControl, cp);
            }

            /// <summary>
            /// The consecutive-frame wrappers forward the caller's sequence number together with
            /// the engine's current addressing.
            /// </summary>
            public Iso15765Packet CreateConsecutiveFrameNormalFixed(byte sequenceNumber,
                params byte[] data)
            {
                return this.CreateConsecutiveFrame(sequenceNumber,
                    this._outer.TargetAddress, this._outer.SourceAddress, data);
            }

            public Iso15765Packet CreateConsecutiveFrameNormal29Bit(byte sequenceNumber,
                params byte[] data)
            {
                return this.CreateConsecutiveFrame(sequenceNumber,
                    this._outer.CANIdentifier, data);
            }

            public Iso15765Packet CreateConsecutiveFrameNormal11Bit(byte sequenceNumber,
                params byte[] data)
            {
                return this.CreateConsecutiveFrame(sequenceNumber,
                    (short)this._outer.CANIdentifier, data);
            }

            public Iso15765Packet CreateConsecutiveFrameExtended29Bit(byte sequenceNumber,
                params byte[] data)
            {
                return this.CreateConsecutiveFrame(sequenceNumber,
                    this._outer.CANIdentifier, this._outer.TargetAddress, data);
            }

            public Iso15765Packet CreateConsecutiveFrameExtended11Bit(byte sequenceNumber,
                params byte[] data)
            {
                return this.CreateConsecutiveFrame(sequenceNumber,
                    (short)this._outer.CANIdentifier, this._outer.TargetAddress, data);
            }

            public Iso15765Packet CreateConsecutiveFrameMixed(byte sequenceNumber,
                params byte[] data)
            {
                return this.CreateConsecutiveFrame(sequenceNumber,
                    this._outer.TargetAddress,
                    this._outer.SourceAddress,
                    0x00,
                    data);
            }

            /// <summary>
            /// The flow-control wrappers are bound into CreateFlowControlFrameAuto, which
            /// ProcessPacket calls after a first frame arrives.
            /// </summary>
            public Iso15765Packet CreateFlowControlFrameNormalFixed(
               FlowStatus flowStatus, byte blockSize, byte stmin)
            {
                return this.CreateFlowControlFrame(this._outer.TargetAddress,
                    this._outer.SourceAddress,
                    flowStatus, blockSize, stmin);
            }

            public Iso15765Packet CreateFlowControlFrameNormal29Bit(
                FlowStatus flowStatus, byte blockSize, byte stmin)
            {
                return this.CreateFlowControlFrame(this._outer.CANIdentifier,
                    flowStatus, blockSize, stmin);
            }

            public Iso15765Packet CreateFlowControlFrameNormal11Bit(
                FlowStatus flowStatus, byte blockSize, byte stmin)
            {
                return this.CreateFlowControlFrame((short)this._outer.CANIdentifier,
                    flowStatus, blockSize, stmin);
            }

            public Iso15765Packet CreateFlowControlFrameExtended29Bit(
                FlowStatus flowStatus, byte blockSize, byte stmin)
            {
                return this.CreateFlowControlFrame(this._outer.CANIdentifier,
                    this._outer.TargetAddress, flowStatus, blockSize, stmin);
            }

            public Iso15765Packet CreateFlowControlFrameExtended11Bit(
                FlowStatus flowStatus, byte blockSize, byte stmin)
            {
                return this.CreateFlowControlFrame((short)this._outer.CANIdentifier,
                    this._outer.TargetAddress, flowStatus, blockSize, stmin);
            }

            public Iso15765Packet CreateFlowControlFrameMixed(
                FlowStatus flowStatus, byte blockSize, byte stmin)
            {
                return this.CreateFlowControlFrame(
                    this._outer.TargetAddress,
                    this._outer.SourceAddress,
                    0x00,
                    flowStatus, blockSize, stmin);
            }

            /// <summary>
            /// Lays out protocol bytes first and payload after them, then fills with
            /// DataPaddingByte. For example, with PadData set, one PCI byte and three data bytes
            /// give [pci, d0, d1, d2, pad, pad, pad, pad]. Input already eight bytes or longer is
            /// neither padded nor cut.
            /// </summary>
            private byte[] CreateCANData(byte[] data, params byte[] protocolData)
            {
                int len = data.Length + protocolData.Length;
                // Padding only ever raises the length to 8. Without PadData the array length is
                // exactly protocol plus payload.
                if (this._outer.PadData && len < 8)
                {
                    len = 8;
                }

                byte[] temp = new byte[len];

                for (int i = 0; i < protocolData.Length; i++)
                {
                    temp[i] = protocolData[i];
                }

                // The payload starts right after the protocol bytes, so their count sets the data
                // offset.
                Array.Copy(data, 0, temp, protocolData.Length, data.Length);

                // The loop starts where the payload ends. It does nothing unless padding raised
                // len.
                for (int i = data.Length + protocolData.Length; i < len; i++)
                {
                    temp[i] = this._outer.DataPaddingByte;
                }

                return temp;
            }

            private Iso15765Engine _outer;
        }

        /// <summary>
        /// The delegate signatures match the parameterless-address builders in Frames, so each
        /// field can hold whichever addressing variant SetAutoFrameCreateFunctions picks.
        /// </summary>
        private delegate Iso15765Packet CreateFlowControlFrameDelegate(
            FlowStatus flowStatus, byte blockSize, byte stmin);

        private delegate Iso15765Packet CreateSingleFrameDelegate(params byte[] data);

        private delegate Iso15765Packet CreateFirstFrameDelegate(params byte[] data);

        private delegate Iso15765Packet CreateConsecutiveFrameDelegate(byte sequenceNumber, params byte[] data);
        #region Event
        /// <summary>
        /// Raised for each reassembled or single-frame message that ProcessPacket returns, after
        /// any waiting sender has taken it.
        /// </summary>
        public event EventHandler<Iso15765PacketReceivedEventArgs> PacketReceived;
        #endregion

        #region Properties

        /// <summary>
        /// Setting this re-binds the *Auto frame builders, as UseFixedAddressing and
        /// UseExtendedCanId also do.
        /// </summary>
        public AddressFormat AddressFormat
        {
            get { return this._addressFormat; }
            set
            {
                this._addressFormat = value;
                this.SetAutoFrameCreateFunctions();
            }
        }

        public MessageType MessageType { get; set; }

        public NetworkTargetAddressType NetworkAddressType { get; set; }

        /// <summary>
        /// Identifier used for outgoing frames in the normal and extended 11-bit and 29-bit modes.
        /// </summary>
        public int CANIdentifier { get; set; }

        /// <summary>
        /// Incoming CAN frames are processed only when their standard or extended identifier equals
        /// this value.
        /// </summary>
        public int TargetCANIdentifier { get; set; }

        public byte SourceAddress { get; set; }

        public byte TargetAddress { get; set; }

        public byte AddressExtension { get; set; }

        /// <summary>
        /// Only read when AddressFormat is Normal; the extended and mixed modes ignore it.
        /// </summary>
        public bool UseFixedAddressing
        {
            get { return this._useFixedAddressing; }
            set
            {
                this._useFixedAddressing = value;
                this.SetAutoFrameCreateFunctions();
            }
        }

        public bool UseExtendedCanId
        {
            get { return this._useExtendedCanId; }
            set
            {
                this._useExtendedCanId = value;
                this.SetAutoFrameCreateFunctions();
            }
        }

        /// <summary>
        /// Writes through to the CAN engine's PadFrames, so frame-level padding here and in the CAN
        /// engine stay switched together once set.
        /// </summary>
        public bool PadData
        {
            get { return this._padData; }
            set
            {
                this._padData = value;
                this._canEngine.PadFrames = value;
            }
        }


        /// <summary>
        /// Writes through to the CAN engine's PaddingByte in the same way as PadData.
        /// </summary>
        public byte DataPaddingByte
        {
            get { return this._dataPaddingByte; }
            set
            {
                this._dataPaddingByte = value;
                this._canEngine.PaddingByte = value;
            }
        }

        /// <summary>
        /// Created in CommonInit. The setters above depend on it, because binding its methods with
        /// a null instance would throw.
        /// </summary>
        private Frames Frame { get; set; }
        #endregion

        #region Constructor
        /// <summary>
        /// CommonInit runs before the CAN engine exists, so it must not touch PadData or
        /// DataPaddingByte, whose setters write to _canEngine.
        /// </summary>
        private Iso15765Engine(CAN.ICANLink link) :
            base(link)
        {
            // Creates Frame first, then sets UseExtendedCanId, which binds the *Auto delegates for
            // the default AddressFormat.
            CommonInit();

            // The CAN engine is set to pad with 0x55 directly, while this engine's own _padData
            // and _dataPaddingByte keep their defaults of false and 0 until their setters are
            // used.
            this._canEngine = EngineStarter.Make<CANEngine>(link);
            this._canEngine.PadFrames = true;
            this._canEngine.PaddingByte = 0x55;
            // Every received CAN frame enters the ISO 15765 receive path through this
            // subscription.
            this._canEngine.PacketReceived += this._canEngine_PacketReceived;

            // Outgoing packets go through this indirection, so Send and SendAndWait do not depend
            // on a particular transmit method.
            this._sendPacketAction = this.SendPacketThruCANEngine;
        }
        #endregion

        #region Static Constructor
        /// <summary>
        /// Runs once before first use. It fills the PCI table and registers the factory, so
        /// EngineStarter can build this engine type.
        /// </summary>
        static Iso15765Engine()
        {
            // The first PciInfo argument matches the number of PCI bytes each builder writes: 1,
            // 2, 1 and 3. Each lambda reads that many bytes from offset i, high byte first; for
            // example, first-frame bytes 0x10 0x14 read as 0x1014.
            _pciMap = new Dictionary<PduType, PciInfo>
            {
                {PduType.SingleFrame ,new PciInfo(1, (d, i)=> { return d[i];})} ,

                {PduType.FirstFrame , new PciInfo(2, (d, i)=>{return (d[i] << 8)|d[i + 1];})},

                {PduType.ConsecutiveFrame ,new PciInfo(1, (d, i)=> { return d[i];})} ,

                {PduType.FlowControl ,new PciInfo(3, (d, i)=> { return (d[i] << 16) | (d[i + 1] << 8) | d[i + 2];})}
            };

            EngineStarter.Register(typeof(Iso15765Engine), new Iso15765EngineFactory());
        }
        #endregion

        #region Public
        /// <summary>
        /// Checks only the top 16 bits of a 29-bit identifier. For example, 0x18DA10F1 and
        /// 0x18DB10F1 return true, while the mixed prefixes 0x18CD and 0x18CE return false.
        /// </summary>
        public static bool IsFixedAddressing(CANPacket packet)
        {
            if (packet.Type == CANPacket.PacketType.Standard)
            {
                // Standard IDs cannot be fixed addressed.
                return false;
            }
            // The shift removes the target and source address bytes, leaving the prefix.
            int idH = packet.ExtendedId >> 16;
            return (idH == 0x18DB ||
                idH == 0x18DA);
        }

        /// <summary>
        /// With the default timeout of 0 the packet is sent without waiting and null is returned. A
        /// positive timeout blocks until a matching response or a timeout and nack exception from
        /// SendAndWait.
        /// </summary>
        public Iso15765Packet Send(Iso15765Packet packet,
            int timeout = DEFAULT_SEND_TIMEOUT, int numRetries = DEFAULT_NUM_RETRIES, bool raw = false)
        {
            Iso15765Packet response = null;
            // The count passed is numRetries + 1, and the delegate always returns true.
            Looper.Loop(numRetries + 1, ()=> 
            {
                // Only a positive timeout registers a wait for the response service, so the
                // response is captured only on this path.
                if (timeout > 0)
                {
                    response = SendAndWait(packet, timeout, raw);
                }
                else
                {
                    // With raw set, the packet's CAN frame is sent as is, without multi-frame
                    // segmentation.
                    this._sendPacketAction(packet, raw);
                }
                return true;
            }
            , 0);

            return response;
        }

        /// <summary>
        /// Wraps already-formatted data, PCI included, in a packet for the given 11-bit identifier.
        /// </summary>
        public Iso15765Packet Send(short canId, byte[] data,
            int timeout = DEFAULT_SEND_TIMEOUT, int numRetries = DEFAULT_NUM_RETRIES, bool raw = false)
        {
            Iso15765Packet packet = new Iso15765Packet(canId, data);
            return Send(packet, timeout, numRetries, raw);
        }

        /// <summary>
        /// Builds the PCI header in front of the service byte. For example, three data bytes give
        /// len 4 and [0x04, service, d0, d1, d2]. Nine data bytes give len 10 and a first-frame
        /// header [0x10, 0x0A, service, ...].
        /// </summary>
        public Iso15765Packet Send(short canId, Iso15765Service service, byte[] data,
            int timeout = DEFAULT_SEND_TIMEOUT, int numRetries = DEFAULT_NUM_RETRIES )
        {
            // The length counts the service byte along with the data.
            int len = data.Length + 1; // 1 for service

            // Once len passes 7, the message no longer fits a single frame, so a first-frame
            // header is written.
            if (len > 7) // Max payload is 6, anything more requires Multiframe
            {
                // The shift binds tighter than the OR, so this is 0x10 | ((len & 0xF00) >> 8),
                // placing the length's top four bits in the low nibble.
                data =
                    new byte[] { (byte)((0x10 | (len & 0x0F00) >> 8)), (byte)(len & 0xFF), (byte)service }
                .Concat(data)
                .ToArray(); // Create ISO-TP header
            }
            else
            {
                // The single-frame PCI is len itself, which is at most 7 here, so the type nibble
                // stays 0.
                data = new byte[] { (byte)len, (byte)service }
                    .Concat(data)
                    .ToArray(); // Create ISO-TP header
            }

            return Send(canId, data, timeout, numRetries);
        }

        /// <summary>
        /// Raw byte sending is refused; callers must use the packet or CAN-ID overloads.
        /// </summary>
        public override void Send(byte[] data)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws KeyNotFoundException for a PduType not in the four-entry table.
        /// </summary>
        public static PciInfo GetPciInfo(PduType pdu)
        {
            return _pciMap[pdu];
        }

        /// <summary>
        /// Maps the PCI byte's high nibble to a frame type. For example, 0x05 gives SingleFrame and
        /// 0x21 gives ConsecutiveFrame, while a nibble of 4 or more throws.
        /// </summary>
        public static PduType GetPduType(byte pci)
        {
            byte pdu = (byte)((pci & 0xF0) >> 4);
            if (pdu == 0)
            {
                return PduType.SingleFrame;
            }
            else if (pdu == 1)
            {
                return PduType.FirstFrame;
            }
            else if (pdu == 2)
            {
                return PduType.ConsecutiveFrame;
            }
            else if (pdu == 3)
            {
                return PduType.FlowControl;
            }

            // The receive handler catches this and logs it, so an unknown PCI drops the frame
            // rather than stopping reception.
            throw new NotSupportedException();
        }
        #endregion

        #region Private
        /// <summary>
        /// Waits for the response whose service is the sent service plus 0x40, or for a nack naming
        /// the sent service. A nack with code 0x78 in Data[2] keeps it waiting for another full
        /// timeout each time.
        /// </summary>
        private Iso15765Packet SendAndWait(Iso15765Packet sentPacket, int timeout, bool raw)
        {
            // Registration and transmission happen under the lock, so ProcessPacket cannot test
            // _serviceWaitEvent halfway through setup.
            lock (this._syncRoot)
            {
                // A fresh event for each request, so a signal left from an earlier request cannot
                // release this wait.
                this._serviceWaitEvent = new AutoResetEvent(false);
                // For example, a sent service of 0x22 waits for 0x62.
                this._serviceToWaitFor = (Iso15765Service)((byte)sentPacket.Service + 0x40);
                // ProcessPacket blocks on this event after handing over a response. It is reset
                // here, so the receiver holds until this sender has read _waitPacketReceived.
                this._packetHandlerWaitEvent.Reset();
                this._sendPacketAction(sentPacket, raw);
            }

            try
            {
                // _waitPacketReceived is only read after the signal, while the receive thread is
                // still parked on _packetHandlerWaitEvent.
                if (this._serviceWaitEvent.WaitOne(timeout))
                {
                    // A nack reaches here only when its Data[1] matched the requested service, as
                    // checked in ProcessPacket.
                    if (this._waitPacketReceived.Service == Iso15765Service.NegativeAcknowlege)
                    {
                        // Code 0x78 makes this wait loop repeat instead of treating the nack as
                        // final.
                        if (this._waitPacketReceived.Data[2] == 0x78)
                        {
                            while (true)
                            {
                                // Releases the receive thread, which kept _serviceWaitEvent alive
                                // for 0x78, so it can deliver the next matching packet.
                                this._packetHandlerWaitEvent.Set();

                                // Each repeat gets the full timeout again, so the total wait has
                                // no fixed upper bound while 0x78 nacks keep arriving.
                                if (this._serviceWaitEvent.WaitOne(timeout))
                                {
                                    if (this._waitPacketReceived.Service ==
                                        Iso15765Service.NegativeAcknowlege &&
                                        this._waitPacketReceived.Data[2] == 0x78)
                                    {
                                        continue;
                                    }
                                    break;
                                }
                                else
                                {
                                    throw new TimeoutException(sentPacket);
                                }
                            }
                        }
                        // Any nack left at this point, including one that ends a run of 0x78
                        // codes, becomes a NackException carrying both packets.
                        if (this._waitPacketReceived.Service == Iso15765Service.NegativeAcknowlege)
                        {
                            throw new NackException(this._waitPacketReceived, sentPacket);
                        }
                    }
                    // Positive responses are returned before the finally block releases the
                    // receive thread.
                    return this._waitPacketReceived;
                }
                else
                {
                    throw new TimeoutException(sentPacket);
                }
            }
            finally
            {
                // Always releases the receive thread, including after a timeout or nack exception,
                // so ProcessPacket's wait under the lock does not stay blocked by this call.
                this._packetHandlerWaitEvent.Set();
            }
        }

        /// <summary>
        /// Order matters: Frame must exist before any addressing setter binds the *Auto delegates.
        /// </summary>
        private void CommonInit()
        {
            this.Frame = new Frames(this);
            // The setter runs SetAutoFrameCreateFunctions, which gives the delegates their first
            // values.
            this.UseExtendedCanId = false;
        }

        /// <summary>
        /// Sends a packet whose CAN data already holds PCI bytes. Anything longer than one frame is
        /// split into an 8-byte first frame followed by consecutive frames, paced by flow control
        /// that ProcessPacket records in _transport.
        /// </summary>
        private void SendPacketThruCANEngine(Iso15765Packet packet, bool raw)
        {
            // Raw mode skips the length check and sends the stored CAN frame in one piece.
            if (raw)
            {
                this._canEngine.Send(packet.CanPacket);
            }
            else
            {
                // A new TransportSession is stored in _transport, so flow-control frames received
                // during this send update it; ProcessPacket ignores flow control while it is null.
                if (packet.Data.Length > 7)
                {
                    // Begin MULTI FRAME COMS
                    this._transport = new TransportSession();

                    // The first 8 bytes of this array form the first frame, and the rest is sent 7
                    // bytes per consecutive frame.
                    byte[] data = packet.CanPacket.Data;
                    CANPacket frame =
                        (packet.CanPacket.Type == CANPacket.PacketType.Standard) ?
                            new CANPacket(packet.CanPacket.StandardId, data) :
                            new CANPacket(packet.CanPacket.ExtendedId, data);

                    // The frame keeps the original identifier type and identifier; only its data
                    // is replaced for each segment.
                    frame.Data = new byte[8];
                    Array.Copy(data, 0, frame.Data, 0, 8);
                    this._canEngine.Send(frame);

                    // The first frame's 8 bytes include the 2 PCI bytes, so slicing resumes at
                    // index 8.
                    int start = 8;
                    int left = data.Length - start;

                    // Starts true, because the receiver must answer the first frame with flow
                    // control before any consecutive frame goes out.
                    bool waitForFC = true;

                    // The first StMin check is measured against this mark, which starts StMin
                    // ticks ahead of the current tick count.
                    long tickForStMin = App.Instance.Platform.TickCount + this._transport.StMin;

                    // Start seq at 1
                    this._transport.SequenceNumber = 0x01;
                    // Each pass sends one consecutive frame; the loop ends when no bytes are left
                    // or a flow-control wait fails.
                    do
                    {
                        // Waits for a flow-control frame at the start and again after each full
                        // block.
                        if (waitForFC)
                        {
                            // Waits at most 1000 ms for ProcessPacket to signal a ContinueToSend
                            // flow control.
                            if (this._flowControlReceived.WaitOne(1000))
                            {
                                waitForFC = false;
                                // The event is manual-reset, so it is cleared by hand; otherwise
                                // the next block would not wait.
                                this._flowControlReceived.Reset();
                            }
                            else
                            {
                                // Leaves with bytes still left, which the check after the loop
                                // turns into a TimeoutException.
                                break;
                            }
                        }

                        // Busy-waits until StMin ticks have passed since the last frame, using the
                        // StMin byte from the latest flow control as a tick count.
                        while ((App.Instance.Platform.TickCount - tickForStMin) < this._transport.StMin)
                        {
                            Thread.SpinWait(1);
                        }

                        // A consecutive frame carries up to 7 data bytes after its PCI byte; the
                        // last one may be shorter.
                        int max = (left > 7) ? 7 : left;

                        // Frames are not padded here; any padding to 8 bytes is left to the CAN
                        // engine's PadFrames setting.
                        frame.Data = new byte[max + 1];
                        // The sequence number is ORed under type nibble 2 and then incremented.
                        // The first consecutive frame is 0x21.
                        frame.Data[0] =
                            (byte)(0x20 | this._transport.SequenceNumber++);
                        Array.Copy(data, start, frame.Data, 1, max);

                        // With 20 bytes after the first frame, frames carry 7, 7 and 6 bytes, and
                        // start goes 15, 22, 28.
                        start += max;

                        // Revert seq to 0 after it hits max.
                        if (this._transport.SequenceNumber > 0xF)
                        {
                            // After sequence 0xF has been sent, the counter wraps to 0, so the
                            // frames run 0x2F then 0x20.
                            this._transport.SequenceNumber = 0x00;
                        }

                        // left is worked out again from start, so it reaches exactly 0 after the
                        // final short frame.
                        left = data.Length - start;
                        this._canEngine.Send(frame);
                        // The StMin gap is measured from the moment this frame was handed to the
                        // CAN engine.
                        tickForStMin = App.Instance.Platform.TickCount;

                        // A BlockSize of 0 means the loop never waits for flow control again;
                        // otherwise it waits after every BlockSize frames.
                        this._transport.ConsecutiveSent++;
                        if (this._transport.BlockSize > 0)
                        {
                            if (this._transport.ConsecutiveSent >= this._transport.BlockSize)
                            {
                                this._transport.ConsecutiveSent = 0;
                                waitForFC = true;
                            }
                        }
                    }
                    while (left > 0);
                    // Cleared before the check, so flow control arriving after a failure is not
                    // applied to a finished session.
                    this._transport = null;
                    // left stays above zero only when the flow-control wait broke the loop.
                    if (left > 0)
                    {
                        throw new TimeoutException("Failed to send all data packets. Bytes remaining: " + left, packet);
                    }
                }
                else
                {
                    // A packet that fits one frame goes out unchanged.
                    this._canEngine.Send(packet.CanPacket);
                }
            }
        }

        private void SendPacketThruLink(Iso15765Packet packet, bool raw)
        {
        }

        /// <summary>
        /// Forwards the CAN engine's event to the receive handler.
        /// </summary>
        private void _canEngine_PacketReceived(object sender, CANPacketReceivedEventArgs e)
        {
            this.Iso15765Engine_CANPacketReceived(sender, e);
        }

        /// <summary>
        /// Each SetAutoFrameCreateFunction* method below binds all four *Auto delegates to one
        /// addressing family, so the single, first, consecutive and flow-control builders always
        /// agree.
        /// </summary>
        private void SetAutoFrameCreateFunctionNormalFixed()
        {
            this.CreateSingleFrameAuto = this.Frame.CreateSingleFrameNormalFixed;
            this.CreateFirstFrameAuto = this.Frame.CreateFirstFrameNormalFixed;
            this.CreateConsecutiveFrameAuto = this.Frame.CreateConsecutiveFrameNormalFixed;
            this.CreateFlowControlFrameAuto = this.Frame.CreateFlowControlFrameNormalFixed;
        }

        private void SetAutoFrameCreateFunctionNormal29Bit()
        {
            this.CreateSingleFrameAuto = this.Frame.CreateSingleFrameNormal29Bit;
            this.CreateFirstFrameAuto = this.Frame.CreateFirstFrameNormal29Bit;
            this.CreateConsecutiveFrameAuto = this.Frame.CreateConsecutiveFrameNormal29Bit;
            this.CreateFlowControlFrameAuto = this.Frame.CreateFlowControlFrameNormal29Bit;
        }

        private void SetAutoFrameCreateFunctionNormal11Bit()
        {
            this.CreateSingleFrameAuto = this.Frame.CreateSingleFrameNormal11Bit;
            this.CreateFirstFrameAuto = this.Frame.CreateFirstFrameNormal11Bit;
            this.CreateConsecutiveFrameAuto = this.Frame.CreateConsecutiveFrameNormal11Bit;
            this.CreateFlowControlFrameAuto = this.Frame.CreateFlowControlFrameNormal11Bit;
        }

        private void SetAutoFrameCreateFunctionExtended29Bit()
        {
            this.CreateSingleFrameAuto = this.Frame.CreateSingleFrameExtended29Bit;
            this.CreateFirstFrameAuto = this.Frame.CreateFirstFrameExtended29Bit;
            this.CreateConsecutiveFrameAuto = this.Frame.CreateConsecutiveFrameExtended29Bit;
            this.CreateFlowControlFrameAuto = this.Frame.CreateFlowControlFrameExtended29Bit;
        }

        private void SetAutoFrameCreateFunctionExtended11Bit()
        {
            this.CreateSingleFrameAuto = this.Frame.CreateSingleFrameExtended11Bit;
            this.CreateFirstFrameAuto = this.Frame.CreateFirstFrameExtended11Bit;
            this.CreateConsecutiveFrameAuto = this.Frame.CreateConsecutiveFrameExtended11Bit;
            this.CreateFlowControlFrameAuto = this.Frame.CreateFlowControlFrameExtended11Bit;
        }

        private void SetAutoFrameCreateFunctionMixed()
        {
            this.CreateSingleFrameAuto = this.Frame.CreateSingleFrameMixed;
            this.CreateFirstFrameAuto = this.Frame.CreateFirstFrameMixed;
            this.CreateConsecutiveFrameAuto = this.Frame.CreateConsecutiveFrameMixed;
            this.CreateFlowControlFrameAuto = this.Frame.CreateFlowControlFrameMixed;
        }

        /// <summary>
        /// Normal format picks fixed, 29-bit or 11-bit builders; Extended picks 29-bit or 11-bit.
        /// Fixed addressing is only considered under Normal.
        /// </summary>
        private void SetAutoFrameCreateFunctions()
        {
            if (this.AddressFormat == AddressFormat.Normal)
            {
                if (this.UseFixedAddressing)
                {
                    this.SetAutoFrameCreateFunctionNormalFixed();
                }
                else
                {
                    if (this.UseExtendedCanId)
                    {
                        this.SetAutoFrameCreateFunctionNormal29Bit();
                    }
                    else
                    {
                        this.SetAutoFrameCreateFunctionNormal11Bit();
                    }
                }
            }
            else if (this.AddressFormat == AddressFormat.Extended)
            {
                if (this.UseExtendedCanId)
                {
                    this.SetAutoFrameCreateFunctionExtended29Bit();
                }
                else
                {
                    this.SetAutoFrameCreateFunctionExtended11Bit();
                }
            }
            else
            {
                // Any AddressFormat other than Normal or Extended selects the mixed builders.
                this.SetAutoFrameCreateFunctionMixed();
            }
        }

        /// <summary>
        /// Handlers run on the thread that delivered the CAN frame.
        /// </summary>
        private void RaiseIso15765PacketReceived(Iso15765Packet packet)
        {
            // The null-conditional call skips raising the event when no handler is attached.
            this.PacketReceived?.Invoke(this, new Iso15765PacketReceivedEventArgs(packet));
        }

        /// <summary>
        /// Entry point for every CAN frame. It logs the frame, keeps only those addressed with
        /// TargetCANIdentifier, and swallows and logs every exception, so a bad frame cannot stop
        /// reception.
        /// </summary>
        private void Iso15765Engine_CANPacketReceived(object sender, CANPacketReceivedEventArgs e)
        {
            Log.ProtocolLog.Trace(string.Format("ID {0} [{1}]", e.Packet.StandardId.ToString("X4"), e.Packet.Data.ToHexString()));
            try
            {
                // The compared identifier is the standard ID for standard frames and the extended
                // ID otherwise.
                if ((e.Packet.Type == CANPacket.PacketType.Standard ? e.Packet.StandardId : e.Packet.ExtendedId) == this.TargetCANIdentifier)
                {
                    Iso15765Packet result = this.ProcessPacket(e.Packet);
                    if (result != null)
                    {
                        this.RaiseIso15765PacketReceived(result);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from parsing, from sending flow control, or from event handlers end
                // up here.
                Log.AppLog.DebugException("Error processing packet.", ex);
            }
        }

        /// <summary>
        /// Classifies a frame by its PCI, keeps the reassembly state across calls, and returns a
        /// packet only for a single frame or a finished multi-frame message. Consecutive and
        /// flow-control frames update state and return null unless they complete a message.
        /// </summary>
        private Iso15765Packet ProcessPacket(CANPacket packet)
        {
            Iso15765Packet iso15765packet = null;
            // An empty data array throws here, and the exception is caught by the caller.
            PduType pdu = GetPduType(packet.Data[0]);
            switch (pdu)
            {
                case PduType.SingleFrame:
                    {
                        iso15765packet = new Iso15765Packet(this, pdu, packet);

                        break;
                    }
                case PduType.FirstFrame:
                    {
                        // Start mult-frame handling
                        int firstFrameLen = (packet.Data.Length >= 8) ?
                            ((packet.Data[0] & 0x0F) << 0x08) + packet.Data[1] + 2 : 0;
                        // The total is the 12-bit length plus the 2 PCI bytes, only for frames of
                        // at least 8 bytes. For example, 0x10 0x14 gives 22. A short frame, or a
                        // length under 6, clears the reassembly state and sends no flow control.
                        if (firstFrameLen < 8)
                        {
                            this._multiFrameData = null;
                            this._multiFrameLen = 0;
                            this._multiFrameRecd = 0;
                            break;
                        }
                        // The buffer keeps the PCI bytes at its start, so the finished packet is
                        // parsed just like one sent as a first frame.
                        this._multiFrameLen = firstFrameLen;
                        this._multiFrameData = new byte[this._multiFrameLen];
                        // All 8 bytes of the first frame are copied, so the first 6 payload bytes
                        // are already in place.
                        this._multiFrameRecd = 8;
                        Array.Copy(packet.Data, 0, this._multiFrameData, 0, this._multiFrameRecd);
                        // Asks the sender to continue with block size 0 and stmin 0x01, using
                        // whichever addressing builder is currently bound. The default timeout of
                        // 0 means this send does not wait for a reply.
                        this.Send(this.CreateFlowControlFrameAuto(FlowStatus.ContinueToSend, 0, 0x01));

                        break;
                    }
                // Appends up to 7 bytes from each consecutive frame, starting after its PCI byte.
                // The sequence nibble is not read.
                case PduType.ConsecutiveFrame:
                    {
                        // Consecutive frames with no first frame in progress are ignored.
                        if (this._multiFrameData == null)
                        {
                            break;
                        }
                        // With a total of 22 and 8 received, 14 remain, so two full frames of 7
                        // bytes complete the message.
                        int remaining = this._multiFrameLen - this._multiFrameRecd;
                        int len = remaining < 7 ? remaining : 7;
                        // Capped at what the frame carries, so a short frame adds fewer bytes and
                        // does not read past its end.
                        if (len > packet.Data.Length - 1)
                        {
                            len = packet.Data.Length - 1;
                        }
                        // Zero or fewer bytes means the message is already complete or the frame
                        // has no payload.
                        if (len <= 0)
                        {
                            break;
                        }
                        // The equality test below needs _multiFrameRecd never to pass
                        // _multiFrameLen, which the remaining cap above ensures.
                        Array.Copy(packet.Data, 1, this._multiFrameData, this._multiFrameRecd, len);
                        this._multiFrameRecd += len;
                        // The state is left as is after completion, and further consecutive frames
                        // add nothing because remaining is 0.
                        if (this._multiFrameRecd == this._multiFrameLen)
                        {
                            CANPacket cp =
                                (packet.Type == CANPacket.PacketType.Standard) ?
                                    new CANPacket(packet.StandardId, this._multiFrameData) :
                                    new CANPacket(packet.ExtendedId, this._multiFrameData);
                            // The PDU type comes from the stored first byte, so a reassembled
                            // message is labelled FirstFrame.
                            iso15765packet = new Iso15765Packet(this, GetPduType(this._multiFrameData[0]), cp);
                        }

                        break;
                    }
                // Flow control is only applied while SendPacketThruCANEngine has a session open;
                // at other times it is read and dropped.
                case PduType.FlowControl:
                    {
                        // The low nibble is the flow status, and the next two bytes are block size
                        // and separation time.
                        int fs = packet.Data[0] & 0x0F;
                        byte blockSize = packet.Data[1];
                        byte stMin = packet.Data[2];

                        // Only ContinueToSend updates the session and releases the sender; other
                        // statuses leave it waiting until its 1000 ms limit.
                        if ((fs == (byte)FlowStatus.ContinueToSend) && (this._transport != null))
                        {
                            this._transport.BlockSize = blockSize;
                            this._transport.StMin = stMin;
                            this._flowControlReceived.Set();
                        }

                        break;
                    }

                // GetPduType throws first for any unknown nibble, so this branch is a guard.
                default:
                    {
                        throw new NotSupportedException();
                    }
            }

            // The same lock that SendAndWait uses to register a request, so a response cannot be
            // missed between registration and send.
            lock (this._syncRoot)
            {
                // Nothing is delivered when no request is pending or the frame did not finish a
                // message.
                if (this._serviceWaitEvent != null && iso15765packet != null)
                {
                    // On a match, the receive thread gives the packet over and stays inside the
                    // lock until SendAndWait signals that it has read it.
                    if (iso15765packet.Service == this._serviceToWaitFor)
                    {
                        this._waitPacketReceived = iso15765packet;
                        this._serviceWaitEvent.Set();
                        // Blocks until SendAndWait sets this event, which its finally block does
                        // in every case, so the shared _waitPacketReceived is not replaced before
                        // it is read.
                        this._packetHandlerWaitEvent.WaitOne();
                        this._packetHandlerWaitEvent.Reset();
                        // Clearing the event ends the wait, so later responses with the same
                        // service are not captured.
                        this._serviceWaitEvent = null;
                    }
                    else if (iso15765packet.Service == Iso15765Service.NegativeAcknowlege)
                    {
                        // A nack counts only when its Data[1] names the service that was sent,
                        // found by taking 0x40 off the expected response service.
                        if (iso15765packet.Data[1] == (byte)((byte)this._serviceToWaitFor - 0x40))
                        {
                            this._waitPacketReceived = iso15765packet;
                            this._serviceWaitEvent.Set();
                            this._packetHandlerWaitEvent.WaitOne();
                            this._packetHandlerWaitEvent.Reset();
                            // After a 0x78 nack the registration stays, so the final response can
                            // still be matched and handed to the same sender.
                            if (this._waitPacketReceived.Data[2] != 0x78)
                            {
                                this._serviceWaitEvent = null;
                            }
                        }
                    }
                }
            }

            // Packets are returned for the PacketReceived event whether or not a waiting sender
            // also took them.
            return iso15765packet;
        }
        #endregion

        #region Constants
        /// <summary>
        /// With both defaults at 0, Send transmits once without waiting and returns null unless the
        /// caller passes a timeout.
        /// </summary>
        private const int DEFAULT_SEND_TIMEOUT = 0;

        private const int DEFAULT_NUM_RETRIES = 0;
        #endregion

        #region Fields

        /// <summary>
        /// Backing fields for the three properties whose setters re-bind the *Auto delegates.
        /// </summary>
        private AddressFormat _addressFormat;

        private bool _useFixedAddressing;

        private bool _useExtendedCanId;

        /// <summary>
        /// The four *Auto fields are bound together by SetAutoFrameCreateFunctions; only the
        /// flow-control one is called in the receive path here.
        /// </summary>
        private CreateFlowControlFrameDelegate CreateFlowControlFrameAuto;

        private CreateSingleFrameDelegate CreateSingleFrameAuto;

        private CreateFirstFrameDelegate CreateFirstFrameAuto;

        private CreateConsecutiveFrameDelegate CreateConsecutiveFrameAuto;

        /// <summary>
        /// Set to SendPacketThruCANEngine in the constructor.
        /// </summary>
        private Action<Iso15765Packet, bool> _sendPacketAction;

        /// <summary>
        /// Created by the constructor from the same link; this engine sends through it and receives
        /// through its event.
        /// </summary>
        private CANEngine _canEngine;

        /// <summary>
        /// Expected size in bytes of the message being reassembled, PCI bytes included; 0 when none
        /// is in progress.
        /// </summary>
        private int _multiFrameLen;

        /// <summary>
        /// Number of bytes copied into _multiFrameData so far, starting at 8 after a first frame.
        /// </summary>
        private int _multiFrameRecd;

        /// <summary>
        /// Reassembly buffer; null when no multi-frame message is being received.
        /// </summary>
        private byte[] _multiFrameData;

        /// <summary>
        /// Lets the receive thread wait, after handing over a response, until SendAndWait has read
        /// it.
        /// </summary>
        private ManualResetEvent _packetHandlerWaitEvent = new ManualResetEvent(false);

        /// <summary>
        /// Guards registration of a pending request and the delivery of its response between sender
        /// and receiver.
        /// </summary>
        private System.Object _syncRoot = new object();

        /// <summary>
        /// Non-null while a request waits for a response; replaced on each SendAndWait and cleared
        /// by ProcessPacket on a final match.
        /// </summary>
        private AutoResetEvent _serviceWaitEvent;

        /// <summary>
        /// Response service the pending request expects: the sent service plus 0x40.
        /// </summary>
        private Iso15765Service _serviceToWaitFor;

        /// <summary>
        /// Packet handed from ProcessPacket to SendAndWait; only read after _serviceWaitEvent is
        /// signalled.
        /// </summary>
        private Iso15765Packet _waitPacketReceived;

        /// <summary>
        /// Set by ProcessPacket on ContinueToSend flow control and reset by the sender after each
        /// wait.
        /// </summary>
        private ManualResetEvent _flowControlReceived = new ManualResetEvent(false);

        /// <summary>
        /// Filled once in the static constructor and shared by all instances.
        /// </summary>
        private static Dictionary<PduType, PciInfo> _pciMap;

        /// <summary>
        /// Non-null only while a multi-frame send is running; it carries block size, StMin,
        /// sequence number and the count of frames sent.
        /// </summary>
        private TransportSession _transport;
        /// <summary>
        /// These defaults differ from the 0x55 padding the constructor sets on the CAN engine until
        /// the PadData and DataPaddingByte setters are used.
        /// </summary>
        private bool _padData = false;
        private byte _dataPaddingByte = 0;
        #endregion
    }
}

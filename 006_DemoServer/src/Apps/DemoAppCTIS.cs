/*
 * Simulates two J1939 controllers, CTIS_REAR at source address 0x33 and CTIS_FRONT at 0x99, each
 * started with its own send routine and a shared packet handler. When a network client attaches,
 * OnNewClient wraps it in an RP1210 link and hands that link to every controller. OnRemoveClient
 * finds the links bound to a departing client, withdraws them from the controllers and disconnects
 * them. On each call the send routines emit fixed frames, plus a DM1 broadcast once 800 ms have
 * passed. The handler answers PDU1 requests aimed at the global address or the controller's own
 * address with identification payloads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using PRIVIVAN.AlbeRix.ComLinks;
using PRIVIVAN.AlbeRix.ComLinks.RP1210;
using PRIVIVAN.AlbeRix.EndPoints;
using PRIVIVAN.AlbeRix.EndPoints.RP1210;
using System.Text;

namespace DemoServer.Apps
{
    class DemoAppCTIS : DemoApp
    {
        /// <summary>
        /// Per-controller configuration read once by the constructor: the name and source address
        /// given to DemoController, the routine passed as its thread loop, and the handler for
        /// received packets.
        /// </summary>
        class DemoControllerDescriptor
        {
            public String Name { get; set; }
            public Byte SourceAddress { get; set; }
            public Action<DemoController, J1939Packet> PacketHandler { get; set; }
            public Action<DemoController> ThreadLoop { get; set; }
        }

        #region public const
        public const String APP_NAME = "IxveNoServerCTIS";
        #endregion

        #region private members
        private List<DemoControllerDescriptor> _controllerDescriptors;
        #endregion

        public override string Name
        {
            get
            {
                return APP_NAME;
            }
        }

        /// <summary>
        /// Serializes OnNewClient and OnRemoveClient so Links and the controllers' link sets are
        /// never changed by both at once.
        /// </summary>
        private object _syncLock = new object();

        public DemoAppCTIS(String appName, Data.DemoData demoData) : base(appName, demoData)
        {
            // Both controllers share Ctis_PacketReceived, which tells them apart only by
            // SourceAddress; the two thread routines differ only in some payload bytes.
            _controllerDescriptors = new List<DemoControllerDescriptor>()
            {
                new DemoControllerDescriptor()
                {
                    Name = "CTIS_REAR",
                    SourceAddress = 0x33,
                    PacketHandler = Ctis_PacketReceived,
                    ThreadLoop = CtisThreadRear
                },

                new DemoControllerDescriptor()
                {
                    Name = "CTIS_FRONT",
                    SourceAddress = 0x99,
                    PacketHandler = Ctis_PacketReceived,
                    ThreadLoop = CtisThreadFront
                }
            };

            foreach (var controllerDescriptor in _controllerDescriptors)
            {
                DemoController controller = new DemoController(controllerDescriptor.Name, controllerDescriptor.SourceAddress);
                // If Start or a later step throws, the controller is not added to Controllers and
                // the app runs with whichever controllers did start.
                try
                {
                    controller.Start(controllerDescriptor.ThreadLoop, controllerDescriptor.PacketHandler);
                    // Seeding lastDm1 with the current tick means the first DM1 goes out only
                    // after about 800 ms, since the thread routines compare against it.
                    controller.SetStateVar("lastDm1", Environment.TickCount);
                    Controllers.Add(controllerDescriptor.SourceAddress, controller);
                }
                catch (Exception)
                {
                    continue;
                }
            }
        }

        public override void Shutdown()
        {
            base.Shutdown();
        }
        #region Overriden methods
        protected override void OnNewClient(PRIVIVAN.AlbeRix.Net.NetworkClient client)
        {
            lock (_syncLock)
            {
                base.OnNewClient(client);
                #region Create RP1210 link for the client
                // The endpoint binds the link to this network client and applies
                // RP1210EndPoint.WrapData to transmissions; OnRemoveClient later matches links by
                // this Client field.
                NetworkEndPointInfo ep = new NetworkEndPointInfo();
                ep.Client = client;
                ep.TransmissionWrapper = RP1210EndPoint.WrapData;

                RP1210ComLink link = new RP1210ComLink();
                link.Connect(ep);
                // The link is added to Links before controllers are told, so Shutdown can still
                // disconnect it if a controller throws.
                Links.Add(link);
                #endregion Create RP1210 link for the client

                // propagate new link to controllers
                foreach (var controller in Controllers.Values)
                {
                    // A controller that throws is skipped so the remaining controllers still
                    // receive the link.
                    try
                    {
                        controller.NewClient(link);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }
        }

        protected override void OnRemoveClient(PRIVIVAN.AlbeRix.Net.NetworkClient client)
        {
            lock (_syncLock)
            {
                base.OnRemoveClient(client);
                // Matching links are collected first and removed in a second pass, because
                // removing from Links inside the foreach over it would make the enumerator throw.
                List<PRIVIVAN.AlbeRix.ComLinks.IComLink> toRemove = new List<IComLink>();
                foreach (var link in Links)
                {
                    // Only links whose endpoint is a NetworkEndPointInfo bound to this exact
                    // client object are affected; links of other clients are left alone.
                    if ((link.ConnectedEndPoint is NetworkEndPointInfo) && (link.ConnectedEndPoint as NetworkEndPointInfo).Client == client)
                    {
                        toRemove.Add(link);
                        // propagate removal to controllers
                        foreach (var controller in Controllers.Values)
                        {
                            try
                            {
                                controller.RemoveClient(link);
                            }
                            catch (Exception)
                            {
                                continue;
                            }
                        }
                    }
                }

                // remove the links
                foreach (var link in toRemove)
                {
                    // Disconnect failures are ignored so the link is still dropped from Links.
                    try
                    {
                        link.Disconnect();
                    }
                    catch (Exception)
                    {
                    }
                    Links.Remove(link);
                }
            }
        }
        #endregion

        /// <summary>
        /// Front controller routine. On each call it may send DM1, then always sends three fixed
        /// frames and blocks the calling thread for 100 ms. Compared with CtisThreadRear, its DM1
        /// payload is four bytes longer and byte 6 of the PGN 65280 frame is 0x40 instead of 0x60.
        /// </summary>
        private void CtisThreadFront(DemoController controller)
        {
            // Check DM1
            if ((Environment.TickCount - controller.GetStateVar<Int32>("lastDm1")) > 800)
            {
                // Send DM 1
                J1939Packet dm1 = new J1939Packet();
                // Reached only when more than 800 ticks have passed since lastDm1: with lastDm1 =
                // 10000 and TickCount = 10850 the difference is 850 > 800. The int subtraction is
                // unchecked by default, so the difference stays correct across the TickCount
                // wraparound.
                dm1.PGN = (int)PgnLong.ActiveDTC;
                dm1.Priority = 6;
                dm1.SourceAddress = controller.SourceAddress;
                dm1.Data = new byte[] { 0xF7, 0xFF, 0x00, 0xE0, 0xE1, 0x7F, 0x10, 0xE0, 0xF3, 0x7F, 0x0F, 0xE0, 0xF3, 0x7F, };
                // Sent to J1939Engine.GlobalAddress, whereas the three frames below use the
                // single-argument Send with no explicit destination.
                controller.Send(dm1, J1939Engine.GlobalAddress);
                // Re-arming the timestamp after sending allows at most one DM1 per 800 ms; it goes
                // out on the first call after the threshold is crossed.
                controller.SetStateVar("lastDm1", Environment.TickCount);
            }

            // TSL Feedback
            J1939Packet packetTslFb = new J1939Packet();
            packetTslFb.PGN = 61312;
            packetTslFb.Priority = 6;
            packetTslFb.SourceAddress = controller.SourceAddress;
            packetTslFb.Data = new byte[] { 0x80, 0x7F, 0x7F, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, };
            controller.Send(packetTslFb);
            // TISLControllerStatus 1FF01
            J1939Packet packetTslCtrl = new J1939Packet();
            packetTslCtrl.PGN = 65280;
            packetTslCtrl.Priority = 6;
            packetTslCtrl.SourceAddress = controller.SourceAddress;
            packetTslCtrl.Data = new byte[] { 0x0, 0x0, 0x0, 0x0, 0x1, 0xFE, 0x40, 0x0, };
            controller.Send(packetTslCtrl);
            // TISLPeriodicMessages1 1FF0A
            J1939Packet packetTslCtrlPer = new J1939Packet();
            packetTslCtrlPer.PGN = 65290;
            packetTslCtrlPer.Priority = 6;
            packetTslCtrlPer.SourceAddress = controller.SourceAddress;
            packetTslCtrlPer.Data = new byte[] { 0x11, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, };
            controller.Send(packetTslCtrlPer);

            // The routine returns only after 100 ms, so a caller invoking it in a loop sends the
            // three fixed frames at most about ten times a second.
            Thread.Sleep(100);
        }

        /// <summary>
        /// Rear controller routine, identical to CtisThreadFront except for the DM1 payload length
        /// and byte 6 of the PGN 65280 frame, so a change to the shared frames must be made in
        /// both.
        /// </summary>
        private void CtisThreadRear(DemoController controller)
        {
            // Check DM1
            if ((Environment.TickCount - controller.GetStateVar<Int32>("lastDm1")) > 800)
            {
                // Send DM 1
                J1939Packet dm1 = new J1939Packet();
                dm1.PGN = (int)PgnLong.ActiveDTC;
                dm1.Priority = 6;
                dm1.SourceAddress = controller.SourceAddress;
                dm1.Data = new byte[] { 0xF7, 0xFF, 0x00, 0xE0, 0xE1, 0x7F, 0x10, 0xE0, 0xF3, 0x7F, };
                controller.Send(dm1, J1939Engine.GlobalAddress);
                controller.SetStateVar("lastDm1", Environment.TickCount);
            }

            // TSL Feedback
            J1939Packet packetTslFb = new J1939Packet();
            packetTslFb.PGN = 61312;
            packetTslFb.Priority = 6;
            packetTslFb.SourceAddress = controller.SourceAddress;
            packetTslFb.Data = new byte[] { 0x80, 0x7F, 0x7F, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, };
            controller.Send(packetTslFb);
            // TISLControllerStatus 1FF01
            J1939Packet packetTslCtrl = new J1939Packet();
            packetTslCtrl.PGN = 65280;
            packetTslCtrl.Priority = 6;
            packetTslCtrl.SourceAddress = controller.SourceAddress;
            packetTslCtrl.Data = new byte[] { 0x0, 0x0, 0x0, 0x0, 0x1, 0xFE, 0x60, 0x0, };
            controller.Send(packetTslCtrl);
            // TISLPeriodicMessages1 1FF0A
            J1939Packet packetTslCtrlPer = new J1939Packet();
            packetTslCtrlPer.PGN = 65290;
            packetTslCtrlPer.Priority = 6;
            packetTslCtrlPer.SourceAddress = controller.SourceAddress;
            packetTslCtrlPer.Data = new byte[] { 0x11, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, };
            controller.Send(packetTslCtrlPer);

            Thread.Sleep(100);
        }

        /// <summary>
        /// Handles only PDU1 packets whose PS byte is the global address or this controller's
        /// address, and of those only requests for four specific PGNs; everything else is ignored
        /// without a reply. Both controllers share this handler, so controller.SourceAddress is
        /// what tells them apart.
        /// </summary>
        private void Ctis_PacketReceived(DemoController controller, J1939Packet packet)
        {
            // respong to Seldelio Bus Requests
            if (packet.PduFormat == PduFormat.PDU1)
            {
                // PS == 255 or == my Source Address
                if (packet.Ps == J1939Engine.GlobalAddress || packet.Ps == controller.SourceAddress)
                {
                    // check if this is a seldelio bus request
                    if ((packet.PGN & 0xFF00) == (int)PgnLong.Request)
                    {
                        // Getting here means the packet's PGN, with its low byte masked off,
                        // matched the Request PGN; the requested PGN is then read from the payload
                        // starting at byte 0.
                        Int32 pgnRequest = Pgn.ToInt(packet.Data, 0);
                        if (pgnRequest == (int)PgnLong.EcuIdentification)
                        {
                            // seldelio source adress claim request
                            String response = (controller.SourceAddress == 0x33) ? "PartNumber*HardwareSerial*REAR*EcuType*ManName*HardId" : "PartNumber*HardwareSerial*FRONT*EcuType*ManName*HardId";
                            // Address 0x33 (CTIS_REAR) gets the REAR text and every other address
                            // gets the FRONT text. The fields are separated by '*' and sent as
                            // plain ASCII, with no count byte or terminator.
                            byte[] responseData = Encoding.ASCII.GetBytes(response);
                            Int32 pgn = (int)PgnLong.EcuIdentification;
                            // Folds the top byte into the low byte and keeps the middle byte: a
                            // value of 0x01FE10 gives 0x10 | 0xFE00 | 0x01 = 0xFE11, and any PGN
                            // below 0x10000 passes through unchanged. The reply goes to 0xF9, not
                            // to the requester's source address.
                            Int32 pgnInv = (pgn & 0xFF0000) >> 16 | (pgn & 0xFF00) | (pgn & 0xFF);
                            controller.Send(new J1939Packet()
                            {
                                PGN = pgnInv,
                                Priority = 0x06,
                                SourceAddress = controller.SourceAddress,
                                Data = responseData
                            }, 0xF9);
                        } // seldelio source adress claim / id request
                        else if (pgnRequest == (int)PgnLong.SoftwareIdentification)
                        {
                            String stringToSend = "SOFT_BUILD*SOFT_VARIANT*SOFT_OEM*SOFT_PDN";
                            byte[] responseData = Encoding.ASCII.GetBytes(stringToSend);
                            // One extra byte is reserved at the front: the 41 ASCII bytes of the
                            // string go to offsets 1 to 41 of a 42-byte array, and offset 0 then
                            // gets the field count 4, matching the four '*'-separated fields.
                            byte[] newResponseData = new byte[responseData.Length + 1];
                            Array.Copy(responseData, 0, newResponseData, 1, responseData.Length);
                            // field count
                            newResponseData[0] = 4;
                            Int32 pgn = (int)PgnLong.SoftwareIdentification;
                            // Same byte folding and 0xF9 destination as the ECU identification
                            // branch.
                            Int32 pgnInv = (pgn & 0xFF0000) >> 16 | (pgn & 0xFF00) | (pgn & 0xFF);
                            controller.Send(new J1939Packet()
                            {
                                PGN = pgnInv,
                                Priority = 0x06,
                                SourceAddress = controller.SourceAddress,
                                Data = newResponseData
                            }, 0xF9);
                        }// software id request
                        else if(pgnRequest == 0xFF0B) // ecu id / diag request
                        {
                            // A fixed 8-byte reply sent under PGN 0xFF0B itself, without byte
                            // folding and with the single-argument Send rather than to 0xF9.
                            byte[] responseData = new byte[] { 0x00, 0x00, 0x03, 0x00, 0x00, 0x00, 0x00, 0x00 };
                            // put PGN & send
                            controller.Send(new J1939Packet()
                            {
                                PGN = 0xFF0B,
                                Priority = 0x06,
                                SourceAddress = controller.SourceAddress,
                                Data = responseData
                            });
                        }// diag request
                        else if (pgnRequest == (int)PgnLong.ComponentIdentification) // manuf
                        {
                            String response = "MAKE*MODEL*CompSerialNumber*PDNAssembly";
                            byte[] responseData = Encoding.ASCII.GetBytes(response);
                            Int32 pgn = (int)PgnLong.ComponentIdentification;
                            // Same pattern as the ECU identification branch ('*'-separated ASCII,
                            // folded PGN, addressed to 0xF9), but the text is the same for both
                            // controllers.
                            Int32 pgnInv = (pgn & 0xFF0000) >> 16 | (pgn & 0xFF00) | (pgn & 0xFF);
                            controller.Send(new J1939Packet()
                            {
                                PGN = pgnInv,
                                Priority = 0x06,
                                SourceAddress = controller.SourceAddress,
                                Data = responseData
                            }, 0xF9);
                        }// manufacturer
                    } // if seldelio busrequest

                } // if PS was 255 or me
            } // if pdu1
        }
    }
}

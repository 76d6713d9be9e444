/*
 * Tracks trouble codes for any number of CTIS controllers. RequestTroubleCodes registers a
 * controller by its destination address and subscribes to its J1939 packets. The first call that
 * finds no timer starts one, which right away and then every second asks each registered
 * controller for its previously active codes. Incoming DM1 and DM2 packets from a registered
 * address become CTISTroubleCode lists, raised as an active or non-active event and then the
 * general event. _syncLock guards the controller map and the timer against caller threads, the
 * timer callback and the packet handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using PRIVIVAN.AlbeRix.ComEngine.J1939.Messages;
using PRIVIVAN.AlbeRix.ComEngine.J1939.Services;
using PRIVIVAN.AlbeRix.Controllers;
using static PRIVIVAN.AlbeRix.Logging.Log;
using PRIVIVAN.AlbeRix.Security;
using PRIVIVAN.AlbeRix.Service.TroubleCode;

namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Services
{
    public class TroubleCodeService : ITroubleCodeService
    {
        /// <summary>
        /// Keyed by each controller's DestAddress, which J1939_PacketReceived matches against a
        /// packet's SourceAddress.
        /// </summary>
        private Dictionary<int, CTISController> _listeningControllers;
        /// <summary>
        /// Reused by OnTroubleCodeReceived for every code's hash input and cleared before each use.
        /// </summary>
        private StringBuilder _hashBuilder;
        private object _syncLock = new object();
        private Timer _requestTimer;
        /// <summary>
        /// Timer period in milliseconds.
        /// </summary>
        private const int REQUEST_FREQ = 1000;

        public event TroubleCodesReceivedDelegate TroubleCodeReceived;
        public event TroubleCodesReceivedDelegate ActiveTroubleCodeReceived;
        public event TroubleCodesReceivedDelegate NonActiveTroubleCodeReceived;

        public string Name
        {
            get { return "Trouble code service for CTIS controllers"; }
        }

        public TroubleCodeService()
        {
            _hashBuilder = new StringBuilder();
            _listeningControllers = new Dictionary<int, CTISController>();
        }

        public void RequestTroubleCodes(IController controller, int rate)
        {
            var ctis = controller as CTISController;

            lock (_syncLock)
            {
                // Membership is tested by controller object but stored by address, so registering
                // a different controller object at an address already present makes Add throw
                // ArgumentException. A repeat call for the same controller subscribes nothing new.
                if (!_listeningControllers.ContainsValue(ctis))
                {
                    _listeningControllers.Add((int)ctis.DestAddress, ctis);

                    ctis.J1939.PacketReceived += J1939_PacketReceived;
                }

                // dueTime 0 sends the first request at once, then every REQUEST_FREQ ms.
                if (_requestTimer == null)
                {
                    _requestTimer = new Timer(OnRequestTimer, null, 0, REQUEST_FREQ);
                }
            }
        }

        public void StopRequestingTroubleCodes(IController controller)
        {
            var ctis = controller as CTISController;

            lock (_syncLock)
            {
                if (_listeningControllers.ContainsValue(ctis))
                {
                    // The timer is stopped and disposed only when the controller being removed is
                    // the last one, so requests end once nothing is registered. A later
                    // RequestTroubleCodes creates a new timer.
                    if (_listeningControllers.Count == 1)
                    {
                        _requestTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        _requestTimer.Dispose();
                        _requestTimer = null;
                    }

                    _listeningControllers.Remove((int)ctis.DestAddress);
                    // Detaching here stops this controller's packets from reaching the handler.
                    ctis.J1939.PacketReceived -= J1939_PacketReceived;
                }
            }
        }

        /// <summary>
        /// Passes the request straight to the controller and returns its success flag; the
        /// controller must be a CTISController.
        /// </summary>
        public bool ClearAllCodes(IController controller)
        {
            var ctis = controller as CTISController;
            return ctis.ClearTroubleCodes(2000);
        }

        private void J1939_PacketReceived(object sender, J1939PacketReceivedEventArgs e)
        {
            CTISController source;
            bool listening;
            // The lock covers only the lookup, and the events are raised outside it, so slow
            // handlers don't hold up registration or the timer.
            lock (_syncLock)
            {
                listening = _listeningControllers.TryGetValue((int) e.Packet.SourceAddress, out source);
            }
            if (listening)
            {
                // DM1 packets are reported as active codes and DM2 packets as previously active
                // codes; every other PGN is ignored.
                switch (e.Packet.PGN)
                {                        
                    case (int)J1939Pgn.DM1_ACTIVE_DIAGNOSTIC_TROUBLE_CODES:
                        this.OnTroubleCodeReceived(
                            source, 
                            true, 
                            new TroubleCodeCollection(e.Packet));
                        break;

                    case (int) J1939Pgn.DM2_PREVIOUSLY_ACTIVE_DIAGNOSTIC_TROUBLE_CODES:
                        this.OnTroubleCodeReceived(
                            source,
                            false,
                            new TroubleCodeCollection(e.Packet));
                        break;

                    default:
                        break;
                }
            }
        }

        private void OnRequestTimer(Object state)
        {
            lock (_syncLock)
            {
                try
                {
                    // Iterates under the lock so the map can't change mid-loop. An exception from
                    // one request is logged and ends this tick's loop, and the next tick starts
                    // over.
                    foreach (var ctis in _listeningControllers.Values)
                    {
                        ctis.Request((int)J1939Pgn.DM2_PREVIOUSLY_ACTIVE_DIAGNOSTIC_TROUBLE_CODES);
                    }
                }
                catch (Exception exp)
                {
                    AppLog.ErrorException("Error processing trouble code request timer.", exp);
                }
            }
        }

        private void OnTroubleCodeReceived(CTISController ctis, bool isActive, TroubleCodeCollection codes)
        {
            var llCodes = new List<PRIVIVAN.AlbeRix.Service.TroubleCode.TroubleCode>();

            foreach (var tc in codes)
            {
                _hashBuilder.Clear();
                // The hash input is the prefix A for active or H for history, followed by SPN and
                // FMI as text; e.g. active SPN 100 with FMI 1 gives "A1001".
                _hashBuilder.Append(isActive ? "A" : "H").Append(tc.SPN).Append(tc.FMI);

                // Descriptions come from the controller that sent the packet, and the SPN and FMI
                // fields show the Spn and Fmi from that description.
                var desc = ctis.GetCodeDescription(tc.SPN, tc.FMI);

                var llCode = new CTISTroubleCode(Hash.GetHash(default(Hash.HashType), _hashBuilder.ToString()));

                llCode.AddField(MakeField(llCode.AvailableFields["Active"], isActive));
                llCode.AddField(MakeField(llCode.AvailableFields["Description"], desc.Description));
                llCode.AddField(MakeField(llCode.AvailableFields["ShortDescription"], desc.ShortDescription));
                llCode.AddField(MakeField(llCode.AvailableFields["ControllerPosition"], ctis.PositionDescription));
                llCode.AddField(MakeField(llCode.AvailableFields["SPN"], desc.Spn.ToString()));
                llCode.AddField(MakeField(llCode.AvailableFields["FMI"], desc.Fmi.ToString()));
                llCode.AddField(MakeField(llCode.AvailableFields["ManualLink"], desc.ManualLink));

                llCodes.Add(llCode);
            }

            // The specific event fires before the general one. Each invocation has its own try, so
            // a throwing handler is logged without stopping the other event.
            if (isActive)
            {
                try
                {
                    ActiveTroubleCodeReceived?.Invoke(ctis, llCodes);
                }
                catch (Exception exp)
                {
                    AppLog.ErrorException("Error processing trouble code handler.", exp);
                }
            }
            else
            {
                try
                {
                    NonActiveTroubleCodeReceived?.Invoke(ctis, llCodes);
                }
                catch (Exception exp)
                {
                    AppLog.ErrorException("Error processing trouble code handler.", exp);
                }
            }

            try
            {
                TroubleCodeReceived?.Invoke(ctis, llCodes);
            }
            catch (Exception exp)
            {
                AppLog.ErrorException("Error processing trouble code handler.", exp);
            }
        }

        /// <summary>
        /// rawValue defaults to null, and every call in this class leaves it so.
        /// </summary>
        private TroubleCodeField MakeField(TroubleCodeField fieldTemplate, object value, object rawValue = null)
        {
            return new TroubleCodeField
            {
                Name = fieldTemplate.Name,
                Description = fieldTemplate.Description,
                Value = value,
                RawValue = rawValue
            };
        }

    }
}

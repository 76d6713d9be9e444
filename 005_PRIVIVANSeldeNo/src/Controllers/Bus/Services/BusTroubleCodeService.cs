/*
 * Polls registered bus controllers for previously active trouble codes on a shared one-second
 * timer, and turns incoming trouble-code packets into BusTroubleCode lists raised through events.
 * RequestTroubleCodes adds a controller keyed by DestAddress, subscribes to its J1939
 * PacketReceived and starts the timer on first use. StopRequestingTroubleCodes undoes this and
 * disposes the timer when the last controller leaves. The packet handler maps each packet's source
 * address back to a controller and picks active or inactive by PGN. OnTroubleCodeReceived then
 * builds one hashed code per SPN/FMI pair and fires the matching specific event followed by the
 * general one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using PRIVIVAN.AlbeRix.ComEngine.J1939.Services;
using PRIVIVAN.AlbeRix.Controllers;
using PRIVIVAN.AlbeRix.Logging;
using PRIVIVAN.AlbeRix.Security;
using PRIVIVAN.AlbeRix.Service;
using PRIVIVAN.AlbeRix.Service.TroubleCode;
using PRIVIVAN.SeldeNo.Controllers.Bus.Messages;

namespace PRIVIVAN.SeldeNo.Controllers.Bus.Services
{
    /// <summary>
    /// Trouble code service for bus controllers.
    /// </summary>
    public class BusTroubleCodeService : ITroubleCodeService
    {
        /// <summary>
        /// Occurs when trouble codes are received, active or not.
        /// </summary>
        public event TroubleCodesReceivedDelegate TroubleCodeReceived;

        /// <summary>
        /// Occurs when active trouble code are received.
        /// </summary>
        public event TroubleCodesReceivedDelegate ActiveTroubleCodeReceived;

        /// <summary>
        /// Occurs when non-active trouble code are received.
        /// </summary>
        public event TroubleCodesReceivedDelegate NonActiveTroubleCodeReceived;

        /// <summary>
        /// Guards _listeningControllers and _requestTimer between the public calls and the timer
        /// callback, which System.Threading.Timer runs on a thread-pool thread.
        /// </summary>
        private object _syncLock = new object();

        /// <summary>
        /// Controllers being polled, keyed by DestAddress, which the packet handler matches against
        /// each packet's source address.
        /// </summary>
        private Dictionary<int, BusController> _listeningControllers;
        /// <summary>
        /// Scratch buffer for hash input, reused across codes, so it must be cleared before each
        /// one.
        /// </summary>
        private StringBuilder _hashBuilder;
        /// <summary>
        /// One timer serves all listening controllers; it is null whenever none are registered.
        /// </summary>
        private Timer _requestTimer;
        /// <summary>
        /// Timer period in milliseconds; each tick sends one PrevActiveDTC request per listening
        /// controller.
        /// </summary>
        private const int REQUEST_FREQ = 1000;
        
        /// <summary>
        /// Service name.
        /// </summary>
        public string Name { get { return "Trouble code service for Bus controllers"; } }

        /// <summary>
        /// Create a new instance of the <see cref="BusTroubleCodeService" /> class.
        /// </summary>
        public BusTroubleCodeService()
        {
            _hashBuilder = new StringBuilder();
            _listeningControllers = new Dictionary<int, BusController>();
        }

        /// <summary>
        /// Starts requesting active and non-active trouble codes.
        /// </summary>
        /// <param name="controller">Controller to make request.</param>
        /// <param name="rate">Rate in ms to make request.</param>
        public void RequestTroubleCodes(IController controller, int rate)
        {
            // The caller must pass a BusController, because the cast result is used directly for
            // DestAddress and J1939.
            var busController = controller as BusController;

            lock (_syncLock)
            {
                // A repeat call for the same controller is not added twice, but a different
                // controller with an already-used DestAddress makes Add throw ArgumentException.
                if (!_listeningControllers.ContainsValue(busController))
                {
                    _listeningControllers.Add(busController.DestAddress, busController);
                }

                busController.J1939.PacketReceived += J1939_PacketReceived;

                if (_requestTimer == null)
                {
                    // Due time 0 sends the first request at once, then repeats every REQUEST_FREQ
                    // ms; the timer is created only while none exists.
                    _requestTimer = new Timer(OnRequestTimer, null, 0, REQUEST_FREQ);
                }
            }
        }

        /// <summary>
        /// Stops requesting trouble codes for the controller.
        /// </summary>
        /// <param name="controller"></param>
        public void StopRequestingTroubleCodes(IController controller)
        {
            var busController = controller as BusController;

            lock (_syncLock)
            {
                // Controllers that were never registered are ignored.
                if (_listeningControllers.ContainsValue(busController))
                {
                    // Count is checked before Remove, so 1 means this is the last controller; the
                    // timer is stopped, disposed and nulled so a later RequestTroubleCodes creates
                    // a new one.
                    if (_listeningControllers.Count == 1)
                    {
                        _requestTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        _requestTimer.Dispose();
                        _requestTimer = null;
                    }

                    // After removal and unsubscribing, packets from this address no longer reach
                    // the handler.
                    _listeningControllers.Remove(busController.DestAddress);
                    busController.J1939.PacketReceived -= J1939_PacketReceived;
                }
            }
        }

        /// <summary>
        /// Clear all codes.
        /// </summary>
        /// <param name="controller"></param>
        /// <returns></returns>
        public bool ClearAllCodes(IController controller)
        {
            var busController = controller as BusController;
            
            // Passes 2000 to the controller's ClearTroubleCodes and returns its result unchanged.
            return busController.ClearTroubleCodes(2000);
        }

        /// <summary>
        /// Callback when packets are received.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void J1939_PacketReceived(object sender, J1939PacketReceivedEventArgs e)
        {
            BusController busController;

            // Packets whose source address has no registered controller are dropped; this lookup
            // also decides which controller the codes belong to.
            if (!_listeningControllers.TryGetValue(e.Packet.SourceAddress, out busController))
                return;

            // Active DTC packets give codes marked active, previously active ones give codes
            // marked inactive, and other PGNs are ignored.
            switch (e.Packet.PGN)
            {
                case (int)PgnLong.ActiveDTC:
                    OnTroubleCodeReceived(busController, true, new TroubleCodeCollection(e.Packet)); break;

                case (int)PgnLong.PrevActiveDTC:
                    OnTroubleCodeReceived(busController, false, new TroubleCodeCollection(e.Packet)); break;
            }
        }

        /// <summary>
        /// Request timer callback.
        /// </summary>
        /// <param name="state"></param>
        private void OnRequestTimer(object state)
        {
            lock (_syncLock)
            {
                try
                {
                    // If one request throws, the exception is logged and the remaining controllers
                    // are skipped until the next tick.
                    foreach (var busController in _listeningControllers.Values)
                        busController.Request((int)PgnLong.PrevActiveDTC);
                }
                catch (Exception e)
                {
                    Log.AppLog.ErrorException("Error processing trouble code request timer.", e);
                }
            }
        }
        
        /// <summary>
        /// Fires the external events.
        /// </summary>
        /// <param name="bus"></param>
        /// <param name="isActive"></param>
        /// <param name="codes"></param>
        private void OnTroubleCodeReceived(BusController bus, bool isActive, TroubleCodeCollection codes)
        {
            var busCodes = new List<PRIVIVAN.AlbeRix.Service.TroubleCode.TroubleCode>();

            foreach (var code in codes)
            {
                // Hash input is "A" or "H", then SPN, then FMI with no separator, so active SPN
                // 123 FMI 4 gives "A1234", which is MD5-hashed.
                _hashBuilder.Clear();
                _hashBuilder.Append(isActive ? "A" : "H").Append(code.SPN).Append(code.FMI);

                // An unknown SPN/FMI pair returns a placeholder DtcInfo with "No description
                // available" text, so info is not null here.
                var info = bus.GetCodeDescription(code.SPN, code.FMI);
                var busCode = new BusTroubleCode(Hash.GetHash(Hash.HashType.Md5, _hashBuilder.ToString()));

                // Each field is a copy of the shared static template made by MakeField, so setting
                // Value never changes the templates used by other codes.
                busCode.AddField(MakeField(busCode.AvailableFields["Active"], isActive));
                busCode.AddField(MakeField(busCode.AvailableFields["Description"], info.Description));
                busCode.AddField(MakeField(busCode.AvailableFields["ShortDescription"], info.ShortDescription));
                // Empty when the controller's DestAddress matched none of BusController.Addresses.
                busCode.AddField(MakeField(busCode.AvailableFields["ControllerPosition"], bus.PositionDescription));
                busCode.AddField(MakeField(busCode.AvailableFields["SPN"], info.Spn.ToString()));
                busCode.AddField(MakeField(busCode.AvailableFields["FMI"], info.Fmi.ToString()));
                busCode.AddField(MakeField(busCode.AvailableFields["ManualLink"], info.ManualLink));

                busCodes.Add(busCode);
            }

            // Exactly one of the active and non-active events fires, then the general one; each
            // has its own try, so a throwing handler doesn't stop the later event.
            if (isActive)
            {
                try
                {
                    if (ActiveTroubleCodeReceived != null)
                        ActiveTroubleCodeReceived(bus, busCodes);
                }
                catch (Exception e)
                {
                    Log.AppLog.ErrorException("Error processing trouble code handler.", e);
                }
            }
            else
            {
                try
                {
                    if (NonActiveTroubleCodeReceived != null)
                        NonActiveTroubleCodeReceived(bus, busCodes);
                }
                catch (Exception e)
                {
                    Log.AppLog.ErrorException("Error processing trouble code handler.", e);
                }
            }

            // Fires for every batch, active or not, after the specific event.
            try
            {
                if (TroubleCodeReceived != null)
                    TroubleCodeReceived(bus, busCodes);
            }
            catch (Exception e)
            {
                Log.AppLog.ErrorException("Error processing trouble code handler.", e);
            }
        }

        /// <summary>
        /// Makes a copy of the field template for use in a new instance.
        /// </summary>
        /// <param name="fieldTemplate"></param>
        /// <param name="value"></param>
        /// <param name="rawValue"></param>
        /// <returns></returns>
        private TroubleCodeField MakeField(TroubleCodeField fieldTemplate, object value, object rawValue = null)
        {
            // RawValue defaults to null; no caller in this class passes one.
            return new TroubleCodeField { Name = fieldTemplate.Name, Description = fieldTemplate.Description, Value = value, RawValue = rawValue };
        }
    }
}

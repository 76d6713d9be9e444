/*
 * Adapts BaseControllerJ1939 controllers to the generic trouble-code and ECU identification
 * services. The trouble-code service subscribes to the controller's J1939 packets and requests
 * previously active codes on a timer, turning each matching packet into TroubleCode objects that
 * it raises through its events. It keeps one subscription and timer per controller until they are
 * stopped. The ECU ID service makes one request, parses the reply and fills a J1939EcuIdBlock
 * whose field names and descriptions come from that block's static template table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using PRIVIVAN.AlbeRix.ComEngine.J1939.Messages;
using PRIVIVAN.AlbeRix.ComEngine.J1939.Services;
using PRIVIVAN.AlbeRix.Controllers;
using PRIVIVAN.AlbeRix.Controllers.J1939;
using PRIVIVAN.AlbeRix.Logging;
using PRIVIVAN.AlbeRix.Security;
using PRIVIVAN.AlbeRix.Service.EcuId;
using PRIVIVAN.AlbeRix.Service.TroubleCode;

namespace PRIVIVAN.SeldeNo.Controllers
{
    /// <summary>
    /// Trouble codes of a J1939 controller with no service of its own (registered for
    /// BaseControllerJ1939): DM1 as the controller sends it, DM2 requested at the given rate, the
    /// descriptions from the controller's GetCodeDescription.
    /// </summary>
    public class J1939TroubleCodeService : ITroubleCodeService
    {
        /// <summary>
        /// Per controller, the action that undoes RequestTroubleCodes by disposing the timer and
        /// unsubscribing the packet handler.
        /// </summary>
        private readonly Dictionary<IController, Action> _stops = new Dictionary<IController, Action>();

        public event TroubleCodesReceivedDelegate TroubleCodeReceived;
        public event TroubleCodesReceivedDelegate ActiveTroubleCodeReceived;
        public event TroubleCodesReceivedDelegate NonActiveTroubleCodeReceived;

        public string Name => "Trouble code service for J1939 controllers";

        public void RequestTroubleCodes(IController controller, int rate)
        {
            var j1939 = (BaseControllerJ1939)controller;
            EventHandler<J1939PacketReceivedEventArgs> onPacket = (s, e) =>
            {
                // Only packets sent by this controller, with its DestAddress as their source and
                // one of the two trouble-code PGNs, are handled. ActiveDTC packets come as the
                // controller sends them; the others answer the timer's requests.
                if (e.Packet.SourceAddress == j1939.DestAddress && (e.Packet.PGN == (int)PgnLong.ActiveDTC || e.Packet.PGN == (int)PgnLong.PrevActiveDTC))
                {
                    OnTroubleCodesReceived(j1939, e.Packet.PGN == (int)PgnLong.ActiveDTC, new TroubleCodeCollection(e.Packet));
                }
            };
            // A dueTime of 0 sends the first request at once, then one every rate milliseconds on
            // a thread-pool thread; request errors are logged, so the timer keeps running.
            var timer = new Timer(state =>
            {
                try
                {
                    j1939.Request((int)PgnLong.PrevActiveDTC);
                }
                catch (Exception ex)
                {
                    Log.AppLog.ErrorException("Error processing trouble code request timer.", ex);
                }
            }, null, 0, rate);

            lock (_stops)
            {
                // Any earlier subscription for this controller is stopped first, so a second call
                // replaces the first instead of making Dictionary.Add throw; Monitor locks are
                // reentrant, so the nested lock does not block.
                StopRequestingTroubleCodes(controller);
                j1939.J1939.PacketReceived += onPacket;
                _stops.Add(controller, () => { timer.Dispose(); j1939.J1939.PacketReceived -= onPacket; });
            }
        }

        public void StopRequestingTroubleCodes(IController controller)
        {
            lock (_stops)
            {
                Action stop;
                if (_stops.TryGetValue(controller, out stop))
                {
                    // Removed before stop runs, so the entry is gone even if disposing or
                    // unsubscribing throws.
                    _stops.Remove(controller);
                    stop();
                }
            }
        }

        public bool ClearAllCodes(IController controller)
        {
            return ((BaseControllerJ1939)controller).ClearTroubleCodes(2000);
        }

        private void OnTroubleCodesReceived(BaseControllerJ1939 controller, bool isActive, TroubleCodeCollection collection)
        {
            var codes = collection.Select(tc =>
            {
                var info = controller.GetCodeDescription(tc.SPN, tc.FMI);
                // The identity is an MD5 hash of state, SPN and FMI. An active code with SPN 100
                // and FMI 1 hashes "A1001", and the same code as previously active hashes "H1001",
                // so the two stay apart.
                var code = new J1939TroubleCode(Hash.GetHash(Hash.HashType.Md5, (isActive ? "A" : "H") + tc.SPN + tc.FMI));
                var values = new Dictionary<string, object>
                {
                    { "Active", isActive }, { "Description", info.Description }, { "ShortDescription", info.ShortDescription },
                    { "SPN", info.Spn.ToString() }, { "FMI", info.Fmi.ToString() }
                };
                foreach (var value in values)
                {
                    // Descriptions come from the code's own AvailableFields, so each key here must
                    // be one of its field names.
                    code.AddField(new TroubleCodeField { Name = value.Key, Description = code.AvailableFields[value.Key].Description, Value = value.Value });
                }
                return (TroubleCode)code;
            }).ToList();

            try
            {
                (isActive ? ActiveTroubleCodeReceived : NonActiveTroubleCodeReceived)?.Invoke(controller, codes);
                TroubleCodeReceived?.Invoke(controller, codes);
            }
            catch (Exception ex)
            {
                Log.AppLog.ErrorException("Error processing trouble code handler.", ex);
            }
        }
    }

    /// <summary>
    /// ECU identification (PGN 0xFDC5) of a J1939 controller with no service of its own
    /// (registered for BaseControllerJ1939).
    /// </summary>
    public class J1939EcuIdService : IEcuIdService
    {
        public string Name => "Ecu ID service for J1939 controllers.";

        public EcuIdBlock GetEcuId(IController controller, Action<EcuIdBlock> onFieldReceived = null)
        {
            var j1939 = (BaseControllerJ1939)controller;
            // One request to this controller; the parsed reply supplies the six values listed
            // below.
            var ecuId = PGNFDC5_EcuId.Parse(j1939.J1939.Request(PgnLong.EcuIdentification, true, j1939.DestAddress, 2000, 6).Data);
            var block = new J1939EcuIdBlock();
            var values = new[]
            {
                Tuple.Create("ECUPartNumber", ecuId.EcuPartNumber), Tuple.Create("ECUHardwareSerialNumber", ecuId.EcuSerialNumber),
                Tuple.Create("EcuLocation", ecuId.EcuLocation), Tuple.Create("EcuType", ecuId.EcuType),
                Tuple.Create("EcuManufacturerName", ecuId.EcuManufacturerName), Tuple.Create("EcuHardwareId", ecuId.EcuHardwareId)
            };
            for (int i = 0; i < values.Length; i++)
            {
                var template = block.AvailableFields[values[i].Item1];
                // Name and Description are copied from the template, and Order follows the array,
                // so the fields keep this listing order.
                block.AddField(new EcuIdField { Name = template.Name, Description = template.Description, Value = values[i].Item2, Order = i });
            }
            return block;
        }
    }

    public class J1939EcuIdBlock : EcuIdBlock
    {
        /// <summary>
        /// Shared by all blocks and keyed by Name; GetEcuId looks up each of its six names here.
        /// </summary>
        private static readonly Dictionary<string, EcuIdField> _availableFields = new[]
        {
            new EcuIdField { Name = "ECUPartNumber", Description = "ECU Part Number" },
            new EcuIdField { Name = "ECUHardwareSerialNumber", Description = "ECU HW Serial Number" },
            new EcuIdField { Name = "EcuLocation", Description = "ECU Location" },
            new EcuIdField { Name = "EcuType", Description = "ECU Type" },
            new EcuIdField { Name = "EcuManufacturerName", Description = "ECU Manufacturer" },
            new EcuIdField { Name = "EcuHardwareId", Description = "ECU Hardware ID" }
        }.ToDictionary(field => field.Name);

        public override IReadOnlyDictionary<string, EcuIdField> AvailableFields => _availableFields;
    }
}

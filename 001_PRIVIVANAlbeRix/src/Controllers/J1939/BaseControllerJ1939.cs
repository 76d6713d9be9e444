/*
 * Base for J1939 controllers that keeps a destination and a source address, marked with app-data
 * parameter names. It exposes the engine as a J1939Engine and wraps a PGN request and the clearing
 * of historic trouble codes, while subclasses supply code descriptions.
 */
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using PRIVIVAN.AlbeRix.ComEngine.J1939.Services;
using PRIVIVAN.AlbeRix.Data.AppDatabase;
using PRIVIVAN.AlbeRix.Logging;
using System;

namespace PRIVIVAN.AlbeRix.Controllers.J1939
{
    public abstract class BaseControllerJ1939 : BaseController
    {
        [AlbeRix.Data.AppDatabase.AppDataParameter("DestinationAddress")]
        public byte DestAddress { get; set; }
        [AlbeRix.Data.AppDatabase.AppDataParameter("SourceAddress")]
        public byte SourceAddress { get; set; }

        /// <summary>
        /// Null when the engine is not a J1939Engine, because of the as cast.
        /// </summary>
        public J1939Engine J1939 => Engine as J1939Engine;

        public override string NetworkLocation => $"J1939 SA = {DestAddress} / {DestAddress.ToString("X2")}";

        public BaseControllerJ1939(J1939Engine engine, byte destAddress, byte sourceAddress) :
            base(engine)
        {
            DestAddress = destAddress;
            SourceAddress = sourceAddress;
        }

        /// <summary>
        /// Both addresses stay 0 until they are set.
        /// </summary>
        public BaseControllerJ1939(J1939Engine engine) : 
            base(engine)
        {
        }


        public void Request(int pgn)
        {
            J1939.Request(pgn, true, DestAddress, 0, 6);
        }

        /// <summary>
        /// Returns true only if ClearHistoricCodes returns without throwing; any exception is
        /// logged and turned into false.
        /// </summary>
        public virtual bool ClearTroubleCodes(int timeout)
        {
            bool result = false;
            try
            {
                J1939.ClearHistoricCodes(SourceAddress, DestAddress, timeout);
                result = true;
            }
            catch (Exception ex)
            {
                Log.AppLog.ErrorException("Failed to clear trouble codes.", ex);
            }
            return result;
        }

        public abstract DtcInfo GetCodeDescription(int spn, int fmi);
    }
}

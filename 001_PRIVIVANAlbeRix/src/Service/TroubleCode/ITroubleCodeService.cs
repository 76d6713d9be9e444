/*
 * Trouble code service that starts repeated trouble-code requests for a controller at a given
 * rate, stops them, and clears all codes, reporting whether clearing worked. Results arrive per
 * controller as lists through three events: all codes, active codes and non-active codes.
 */
using System.Collections.Generic;
using PRIVIVAN.AlbeRix.Controllers;

namespace PRIVIVAN.AlbeRix.Service.TroubleCode
{
    public interface ITroubleCodeService : IService
    {
        event TroubleCodesReceivedDelegate TroubleCodeReceived;
        event TroubleCodesReceivedDelegate ActiveTroubleCodeReceived;
        event TroubleCodesReceivedDelegate NonActiveTroubleCodeReceived;

        void RequestTroubleCodes(IController controller, int rate);
        void StopRequestingTroubleCodes(IController controller);
        bool ClearAllCodes(IController controller);
    }

    public delegate void TroubleCodesReceivedDelegate(IController controller, IList<TroubleCode> troubleCode);
}

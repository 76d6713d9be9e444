/*
 * Lets callers request trouble codes through an UnknownIdController while the work is done by the
 * trouble-code service registered for the controller it wraps. A request finds that service by the
 * wrapped controller's type, or by the J1939 base type when nothing is wrapped. It then records a
 * real-to-wrapper mapping, attaches handlers to the service's three events the first time the
 * service is used, and forwards the request with the wrapped controller. Incoming events are
 * mapped back and re-raised against the caller's controller, and codes for unmapped controllers
 * are dropped. Stopping reverses these steps and detaches handlers once the service's shared
 * request count reaches zero.
 */
using System.Collections.Generic;
using PRIVIVAN.AlbeRix.Controllers;
using PRIVIVAN.AlbeRix.Controllers.J1939;
using PRIVIVAN.AlbeRix.Service;
using PRIVIVAN.AlbeRix.Service.TroubleCode;

namespace PRIVIVAN.SeldeNo.Controllers.UnknownId.Services
{
    public class TroubleCodeService : ITroubleCodeService
    {
        /// <summary>
        /// Outstanding requests per underlying service, shared across all controllers that resolve
        /// to it; an entry exists only while its count is above zero.
        /// </summary>
        private Dictionary<ITroubleCodeService, int> _requestCount = new Dictionary<ITroubleCodeService, int>();
        /// <summary>
        /// Keyed by the controller the underlying service reports on, valued with the controller
        /// the caller passed in; holds one wrapper per real controller.
        /// </summary>
        private Dictionary<IController, IController> _realToUnknownController = new Dictionary<IController, IController>();
        public event TroubleCodesReceivedDelegate TroubleCodeReceived;
        public event TroubleCodesReceivedDelegate ActiveTroubleCodeReceived;
        public event TroubleCodesReceivedDelegate NonActiveTroubleCodeReceived;

        public string Name => "Trouble code service for UnknownId controllers";

        public TroubleCodeService()
        {
        }

        public void RequestTroubleCodes(IController controller, int rate)
        {
            ITroubleCodeService controllerService = GetControllerService(controller);
            AddControllerMapping(controller);
            // Example: two controllers resolving to the same service give counts 1 then 2, so
            // handlers are attached only on the first request.
            if (IncReqCount(controllerService) == 1)
            {
                controllerService.ActiveTroubleCodeReceived += Service_ActiveTroubleCodeReceived;
                controllerService.NonActiveTroubleCodeReceived += Service_NonActiveTroubleCodeReceived;
                controllerService.TroubleCodeReceived += Service_TroubleCodeReceived;
            }

            // Falls back to the passed controller when nothing is wrapped, the same key
            // AddControllerMapping stored.
            IController actualController = GetRealController(controller);
            if (actualController == null)
            {
                actualController = controller;
            }
            controllerService.RequestTroubleCodes(actualController, rate);
        }

        public void StopRequestingTroubleCodes(IController controller)
        {
            ITroubleCodeService controllerService = GetControllerService(controller);
            // The mapping goes before the stop request, so codes the underlying service raises for
            // this controller after this point are not forwarded.
            RemoveControllerMapping(controller);
            // DecReqCount returns -1 for a service with no entry, which is not zero, so handlers
            // are left alone when stops outnumber requests.
            if (DecReqCount(controllerService) == 0)
            {
                controllerService.ActiveTroubleCodeReceived -= Service_ActiveTroubleCodeReceived;
                controllerService.NonActiveTroubleCodeReceived -= Service_NonActiveTroubleCodeReceived;
                controllerService.TroubleCodeReceived -= Service_TroubleCodeReceived;
            }
            IController actualController = GetRealController(controller);
            if (actualController == null)
            {
                actualController = controller;
            }
            controllerService.StopRequestingTroubleCodes(actualController);
        }

        public bool ClearAllCodes(IController controller)
        {
            return (controller as BaseControllerJ1939).ClearTroubleCodes(2000);
        }

        /// <summary>
        /// Swaps the reported real controller for the caller's controller before re-raising; the
        /// two handlers below do the same for active and non-active codes.
        /// </summary>
        private void Service_TroubleCodeReceived(IController controller, IList<TroubleCode> troubleCode)
        {
            if (_realToUnknownController.ContainsKey(controller))
            {
                TroubleCodeReceived?.Invoke(_realToUnknownController[controller], troubleCode);
            }
           
        }

        private void Service_NonActiveTroubleCodeReceived(IController controller, IList<TroubleCode> troubleCode)
        {
            if (_realToUnknownController.ContainsKey(controller))
            {
                NonActiveTroubleCodeReceived?.Invoke(_realToUnknownController[controller], troubleCode);
            }
          
        }

        private void Service_ActiveTroubleCodeReceived(IController controller, IList<TroubleCode> troubleCode)
        {
            if (_realToUnknownController.ContainsKey(controller))
            {
                ActiveTroubleCodeReceived?.Invoke(_realToUnknownController[controller], troubleCode);
            }

        }

        private IController GetRealController(IController controller)
        {
            return (controller as UnknownIdController).ActualController;
        }

        /// <summary>
        /// Chooses the service by the runtime type of the wrapped controller, so different concrete
        /// controller types can reach different services.
        /// </summary>
        private ITroubleCodeService GetControllerService(IController controller)
        {
            if (GetRealController(controller) != null)
            {
                return SeldelioApp.Instance.ServiceManager.GetService<ITroubleCodeService>(GetRealController(controller).GetType());
            }
            else
            {
                return SeldelioApp.Instance.ServiceManager.GetService<ITroubleCodeService>(typeof(BaseControllerJ1939));
            }
        }

        /// <summary>
        /// Returns the count after the increment, starting at 1 for a service seen for the first
        /// time.
        /// </summary>
        private int IncReqCount(ITroubleCodeService service)
        {
            if (_requestCount.ContainsKey(service))
            {
                _requestCount[service]++;
            }
            else
            {
                _requestCount.Add(service, 1);
            }
            return _requestCount[service];
        }

        /// <summary>
        /// Returns the count after the decrement and drops the entry at zero or below, so a later
        /// request starts again at 1.
        /// </summary>
        private int DecReqCount(ITroubleCodeService service)
        {
            if (_requestCount.ContainsKey(service))
            {
                _requestCount[service]--;
                int count = _requestCount[service];
                if (count <= 0)
                {
                    _requestCount.Remove(service);
                }
                return count;
            }
            return -1;
        }

        private void AddControllerMapping(IController controller)
        {
            IController realController = GetRealController(controller);
            if (realController == null)
            {
                realController = controller;
            }
            // The indexer overwrites any earlier wrapper for the same real controller, so events
            // go only to the latest one mapped.
            _realToUnknownController[realController] = controller;
        }

        private void RemoveControllerMapping(IController controller)
        {
            IController realController = GetRealController(controller);
            if (realController == null)
            {
                realController = controller;
            }
            if (_realToUnknownController.ContainsKey(realController))
            {
                _realToUnknownController.Remove(realController);
            }
        }

    }
}

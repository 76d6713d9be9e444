/*
 * Answers ECU-ID requests for an UnknownId controller by passing them to the IEcuIdService
 * registered for the controller type that stands behind it.
 */
using System;

using PRIVIVAN.AlbeRix.Service.EcuId;
using PRIVIVAN.SeldeNo.Controllers.UnknownId;
using PRIVIVAN.AlbeRix.Controllers;
using PRIVIVAN.AlbeRix.Controllers.J1939;

namespace PRIVIVAN.SeldeNo.Controllers.UnknownId.Services
{
    public class EcuIdService : IEcuIdService
    {
        public string Name => "Ecu ID service for UnknownId controllers.";
        
        public EcuIdBlock GetEcuId(IController controller, Action<EcuIdBlock> onFieldReceived = null)
        {
            // The as-cast yields null for any other controller type, and reading ActualController
            // on that null throws NullReferenceException.
            IController actualController = (controller as UnknownIdController).ActualController ;
            // With no actual controller, the request goes to the BaseControllerJ1939 service,
            // still passing the UnknownId controller itself.
            if (actualController == null)
                return SeldelioApp.Instance.ServiceManager.GetService<IEcuIdService>(typeof(BaseControllerJ1939)).GetEcuId(controller, onFieldReceived);
            return SeldelioApp.Instance.ServiceManager.GetService<IEcuIdService>(actualController.GetType()).GetEcuId(actualController, onFieldReceived);
        }

    }
}

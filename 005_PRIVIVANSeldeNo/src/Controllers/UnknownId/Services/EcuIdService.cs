using System;
using System.Collections.Generic;

using PRIVIVAN.AlbeRix.Service.EcuId;
using PRIVIVAN.SeldeNo.Controllers.UnknownId;
using PRIVIVAN.AlbeRix.Controllers;

namespace PRIVIVAN.SeldeNo.Controllers.UnknownId.Services
{
    public class EcuIdService : IEcuIdService
    {
        public string Name => "Ecu ID service for UnknownId controllers.";
        
        public EcuIdBlock GetEcuId(IController controller, Action<EcuIdBlock> onFieldReceived = null)
        {
            IController actualController = (controller as UnknownIdController).ActualController ;
            if (actualController == null)
                return new EmptyIdBlock();
            return SeldelioApp.Instance.ServiceManager.GetService<IEcuIdService>(actualController.GetType()).GetEcuId(actualController, onFieldReceived);
        }

    }

    public class EmptyIdBlock : EcuIdBlock
    {
        private static Dictionary<String, EcuIdField> _availableFields = new Dictionary<string, EcuIdField>();
        public override IReadOnlyDictionary<String, EcuIdField> AvailableFields => _availableFields;
    }
}

using PRIVIVAN.AlbeRix.Controllers;
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using PRIVIVAN.AlbeRix.Controllers.J1939;
using System;
using PRIVIVAN.AlbeRix.Data.DBStore;
using PRIVIVAN.AlbeRix.Data.AppDatabase;
using System.Collections.Generic;
using System.Linq;
using PRIVIVAN.AlbeRix.Application;

namespace PRIVIVAN.SeldeNo.Controllers
{
    public abstract class SeldelioController : BaseControllerJ1939
    {
        public Dictionary<String, string> DataItemKeys { get; private set; }

        public SeldelioController(J1939Engine engine, byte destAddress, byte sourceAddress) : base(engine, destAddress, sourceAddress)
        {
            DataItemKeys = new Dictionary<string, string>();
        }

        public SeldelioController(J1939Engine engine) : base(engine)
        {
            DataItemKeys = new Dictionary<string, string>();
        }

        /// <summary>
        /// The data items of this controller's ECU that serve it: those whose ControllerKeys is one
        /// of its DataItemKeys, is GLOBAL or is not set.
        /// </summary>
        public List<DataItemDescriptor> GetDataItems()
        {
            return App.Instance.Data.GetAllDataItems(EcuDescriptor.Descriptor.Id)
                .Where(item => item.ControllerKeys == null || item.ControllerKeys == "GLOBAL" || DataItemKeys.ContainsKey(item.ControllerKeys)).ToList();
        }
    }
}

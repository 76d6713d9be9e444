using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.Data.AppDatabase
{
    /// <summary>
    /// An EcuDiscovery describes the way to locate the controller(s) that are
    /// in a module.
    /// </summary>
    public class EcuDiscovery
    {
        /// <summary>
        /// A unique id for this discovery location.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// An index to an Ecu that uses this discovery location.
        /// </summary>
        public long EcuIndex { get; set; }

        /// <summary>
        /// An express (an expression that evaluate to an boolean)
        /// that is matched against packets in order to
        /// discover the controller(s).
        /// </summary>
        public string RequestExpression { get; set; }

        /// <summary>
        /// An expression that is matched against a received response to a
        /// discovery request.
        /// </summary>
        public string DiscoveryExpression { get; set; }
        
        /// <summary>
        /// A pretty description of the controller to find.
        /// </summary>
        public string ControllerDescription { get; set; }

        /// <summary>
        /// Optional application defined parameters that are passed to
        /// the discovery router and the router can make use of them.
        /// </summary>
        public int Param1 { get; set; }
        public int Param2 { get; set; }
        public string Param3 { get; set; }

        /// <summary>
        /// Creates an EcuDiscovery object from a IDictionary
        /// </summary>
        public static EcuDiscovery Create(IDictionary<string, object> fields)
        {
            return new EcuDiscovery()
            {
                Id = DBField.Get<long>(fields, "Id"),
                EcuIndex = DBField.Get<long>(fields, "EcuId"),
                RequestExpression = DBField.Get<string>(fields, "RequestExpression"),
                DiscoveryExpression = DBField.Get<string>(fields, "DiscoveryExpression"),
                ControllerDescription = DBField.Get<string>(fields, "ControllerDescription"),
                Param1 = DBField.Get<int>(fields, "Param1"),
                Param2 = DBField.Get<int>(fields, "Param2"),
                Param3 = DBField.Get<string>(fields, "Param3"),
            };
        }
    }
}

using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.Data.AppDatabase
{
    /// <summary>
    /// An EcuLocation describes the way to locate the controller(s) that are
    /// in a module.
    /// </summary>
    public class EcuLocation : Parameterized
    {
        /// <summary>
        /// A unique id for this location.
        /// </summary>
        public long Id { get; private set; }

        /// <summary>
        /// A pointer to the ecu descriptor to which this location belongs.
        /// </summary>
        public EcuDescriptor Ecu { get; set; }

        /// <summary>
        /// A pretty description of the controller to find.
        /// </summary>
        public string ControllerDescription { get; set; }

        /// <summary>
        /// An expression that is matched against a received response to a
        /// discovery request.
        /// </summary>
        public PacketCondExpression DiscoveryExpression { get; private set; }

        /// <summary>
        /// An express (an expression that evaluate to an boolean)
        /// that is matched against packets in order to
        /// discover the controller(s).
        /// </summary>
        public PacketCondExpression RequestExpression { get; private set; }

        /// <summary>
        /// For internal use only
        /// </summary>
        protected EcuLocation() { }

        /// <summary>
        /// Create a list of discovery locations from a local database
        /// </summary>
        public static IList<EcuLocation> Create(IAppData data, EcuDescriptor ecu)
        {
            IList<EcuLocation> list = new List<EcuLocation>();

            foreach (var location in data.GetDiscoveryForEcu(ecu.Id))
            {
                list.Add(new EcuLocation()
                {
                    Id = location.Id,
                    Ecu = ecu,
                    ControllerDescription = location.ControllerDescription,
                    RequestExpression = location.RequestExpression == null ? null : new PacketCondExpression(location.RequestExpression),
                    DiscoveryExpression = location.DiscoveryExpression == null ? null : new PacketCondExpression(location.DiscoveryExpression),
                    Param1 = location.Param1,
                    Param2 = location.Param2,
                    Param3 = location.Param3
                });
            }

            return list;
        }
    }

    /// <summary>
    /// To evaluate the condition expression
    /// </summary>
    public class PacketCondExpression : DynamicExpressions.BaseExpression
    {
        private delegate bool ExpressionDelegateType(byte[] data);

        /// <summary>
        /// The expression
        /// </summary>
        private DynamicExpressions.DynamicExpression<ExpressionDelegateType> Expression { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public PacketCondExpression(string expression)
        {
            this.References.Add("System.Windows.Forms.dll");
            this.UsingStatements.Add("System.Windows.Forms");
            this.UsingStatements.Add("System.Text");

            Expression = MakeExpression<ExpressionDelegateType>(expression);
        }

        /// <summary>
        /// This function is used to check the packet data against the expression,
        /// and return true if they match.
        /// </summary>
        public bool Invoke(byte[] data)
        {
            return Expression.Eval.Invoke(data);
        }
    }
}

using PRIVIVAN.AlbeRix.ComEngine;
using PRIVIVAN.AlbeRix.Controllers.DataRequester;
using PRIVIVAN.AlbeRix.DataEngine;
using PRIVIVAN.AlbeRix.Data.AppDatabase;

namespace PRIVIVAN.AlbeRix.Controllers
{
    /// <summary>
    /// This implements a controller, typically one or more of these
    /// would be discovered via a discovery process and subsequently
    /// instantiated.
    /// </summary>
    public abstract class BaseController : IController
    {
        /// <summary>
        /// The state changed event to watch for state changes of this controller.
        /// </summary>
        public event ControllerStateChangedDelegate StateChanged;

        /// <summary>
        /// A unique Id for this controller.
        /// </summary>
        public int Id { get; private set; }

        /// <summary>
        /// The name of this controller.
        /// </summary>
        public virtual string Name { get; protected set; }

        /// <summary>
        /// This optional description may contain a pretty name for the
        /// controller, otherwise may be empty or null.
        /// </summary>
        public virtual string Description { get; protected set; }

        /// <summary>
        /// The current state of this controller.
        /// </summary>
        public ControllerState State { get; private set; }

        /// <summary>
        /// The engine that this controller commincates via.
        /// </summary>
        public IComEngine Engine { get; private set; }

        /// <summary>
        /// The request/response handler that this router will
        /// send packets through when it is sending a request
        /// for data and waiting for a response.
        /// </summary>
        public abstract IDataRequester Requester { get; }

        /// <summary>
        /// A string that represents the network location of this
        /// controller. It is like an address of the controller
        /// in a network and used by the requester to contact it.
        /// </summary>
        public abstract string NetworkLocation { get; }

        /// <summary>
        /// This is the EcuDescriptor instance that describes this Controller
        /// </summary>
        public Ecu EcuDescriptor { get; internal set; }

        /// <summary>
        /// This is the EcuLocation instance that the EcuDescriptor was
        /// discovered from
        /// </summary>
        public EcuLocation EcuLocation { get; internal set; }

        /// <summary>
        /// Create a controller, setting it's communication engine.
        /// </summary>
        public BaseController(ComEngine.IComEngine engine)
        {
            this.Id = CreateId();
            this.State = ControllerState.NotAvailable;
            this.Engine = engine;
        }

        /// <summary>
        /// This will cause the controller to be connected to the network,
        /// and packet filters to be registered.
        /// State will change to Connecting.
        /// </summary>
        public virtual void Connect()
        {
            OnStateChanged(new ControllerStateChangedEventArgs(ControllerState.Connecting));
        }

        /// <summary>
        /// This will cause the controller to be disconnected from the network,
        /// and packet filters to be unregistered.
        /// State will change to Disconnecting.
        /// </summary>
        public virtual void Disconnect()
        {
            OnStateChanged(new ControllerStateChangedEventArgs(ControllerState.Disconnecting));
        }

        /// <summary>
        /// This will register controller services, determine which
        /// services the controller has, so the library can discover
        /// what they are.
        /// </summary>
        public virtual void RegisterServices()
        {
        }

        /// <summary>
        /// Sets the new state of this controller and raises the
        /// state changed event when the state actually changes.
        /// </summary>
        /// <param name="e"></param>
        protected void OnStateChanged(ControllerStateChangedEventArgs e)
        {
            if (this.State != e.State)
            {
                this.State = e.State;
                StateChanged?.Invoke(this, e);
            }
        }

        private static int _nextId = 0;
        private static int CreateId() { return _nextId++; }
    }
}

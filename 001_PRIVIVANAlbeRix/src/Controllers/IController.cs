/*
 * Describes a controller by its id, name, description, network location and current state. It
 * exposes the communication engine and data requester it uses, along with its ECU descriptor and
 * location. It also offers connect, disconnect and service-registration calls.
 */
using PRIVIVAN.AlbeRix.Data.AppDatabase;
using PRIVIVAN.AlbeRix.ComEngine;
using PRIVIVAN.AlbeRix.Controllers.DataRequester;

namespace PRIVIVAN.AlbeRix.Controllers
{
    public interface IController
    {
        event ControllerStateChangedDelegate StateChanged;

        int Id { get; }
        string Name { get; }
        string Description { get; }
        string NetworkLocation { get; }
        ControllerState State { get; }

        IComEngine Engine { get; }
        IDataRequester Requester { get; }

        Ecu EcuDescriptor { get; }
        EcuLocation EcuLocation { get; }

        void Connect();
        void Disconnect();

        void RegisterServices();
    }
}

/*
 * Handler signature for controller state changes, receiving the controller and the change
 * arguments.
 */
namespace PRIVIVAN.AlbeRix.Controllers
{
    public delegate void ControllerStateChangedDelegate(IController controller, ControllerStateChangedEventArgs e);
}

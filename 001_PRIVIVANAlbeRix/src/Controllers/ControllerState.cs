/*
 * States a controller can report, from connection progress through to readiness, error or
 * inactivity.
 */
namespace PRIVIVAN.AlbeRix.Controllers
{
    public enum ControllerState
    {
        NotAvailable,
        Connecting,
        Connected,
        Disconnecting,
        Disconnected,
        Error,
        Ready,
        NotActive
    }
}

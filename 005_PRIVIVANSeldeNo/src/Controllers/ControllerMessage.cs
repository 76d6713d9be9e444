/*
 * Base for controller messages that serialize themselves to a byte array.
 */
using PRIVIVAN.AlbeRix.Controllers.J1939;

namespace PRIVIVAN.SeldeNo.Controllers
{
    public abstract class ControllerMessage
    {
        public abstract byte[] ToBytes();
    }
}

using PRIVIVAN.AlbeRix.Controllers.J1939;
using PRIVIVAN.AlbeRix.Controllers.J1939.Services;

namespace PRIVIVAN.SeldeNo.Controllers
{
    public abstract class ControllerMessage
    {
        public abstract byte[] ToBytes();
    }
}

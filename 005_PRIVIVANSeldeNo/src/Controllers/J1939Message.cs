
namespace PRIVIVAN.SeldeNo.Controllers
{
    public abstract class J1939Message
    {
        public J1939Message(byte[] data)
        {
        }

        public abstract int MessagePgn { get; }

        public abstract void InitFromData(byte[] data);
    }
}

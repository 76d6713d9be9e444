/*
 * Turns IMessageFilter into an event: a true return stops dispatch, and with no subscriber every
 * message passes through.
 */
using System.Windows.Forms;

namespace DemoServer
{
    class MessageFilter : IMessageFilter
    {
        public delegate bool OnMessageDelegate(Message msg);
        public event OnMessageDelegate OnMessage;

        public bool PreFilterMessage(ref Message msg)
        {
            return (OnMessage != null ? OnMessage(msg) : false);
        }
    }
}

/*
 * The constructor subscribes to the link's data and status events, routing data to the overridable
 * ComLinkDataReceived and discarding status; disposal unsubscribes both and nulls the link, so
 * Link then returns null.
 */
namespace PRIVIVAN.AlbeRix.ComEngine
{
    using System;
    using PRIVIVAN.AlbeRix.ComLinks;

    public abstract class BaseComEngine : IComEngine
    {
        protected IComLink _link;
        private bool _disposed;

        public IComLink Link => _link;

        public event EventHandler<ProtocolPacketReceivedEventArg> ProtocolPacketReceived;

        protected BaseComEngine(IComLink link)
        {
            _link = link;
            // Subscribing here dereferences the link at once, so a null link throws
            // NullReferenceException during construction.
            _link.DataReceived += _link_DataReceived;
            _link.StatusReceived += ComLinkStatusReceived;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public abstract void Send(byte[] data);

        private void _link_DataReceived(object sender, ComLinkDataEventArgs e)
        {
            ComLinkDataReceived(sender, e);
        }

        /// <summary>
        /// Status notifications are accepted but never acted on.
        /// </summary>
        private void ComLinkStatusReceived(object sender, ComLinkStatusEventArgs e)
        {
        }

        protected virtual void ComLinkDataReceived(object sender, ComLinkDataEventArgs e)
        {
        }

        private void LoseComLinkReference()
        {
            // The null check makes a second call a no-op, though _disposed already blocks repeated
            // disposal.
            if (_link != null)
            {
                _link.DataReceived -= _link_DataReceived;
                _link.StatusReceived -= ComLinkStatusReceived;
                _link = null;
            }
        }

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    LoseComLinkReference();
                }

                _disposed = true;
            }
        }

        protected void OnProtocolPacketReceived(IProtocolPacket packet)
        {
            // With no subscribers the null-conditional call skips the invocation and never builds
            // the event argument.
            ProtocolPacketReceived?.Invoke(this, new ProtocolPacketReceivedEventArg(packet));
        }
    }
}

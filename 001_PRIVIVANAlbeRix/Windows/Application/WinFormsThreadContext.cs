using System;
using System.Windows.Forms;

namespace PRIVIVAN.AlbeRix.Application
{
    /// <summary>
    /// The UI thread of a WinForms program, reached through a control created on that thread.
    /// </summary>
    public class WinFormsThreadContext : IThreadContext
    {
        private readonly Control _control;

        public WinFormsThreadContext(Control control)
        {
            _control = control;
            // Invoke needs the handle, which ties the control to the thread that creates it.
            var handle = _control.Handle;
        }

        public bool IsSynchronized
        {
            get { return !_control.InvokeRequired; }
        }

        public void Invoke(Action action)
        {
            if (IsSynchronized)
            {
                action();
            }
            else
            {
                _control.Invoke(action);
            }
        }

        public void BeginInvoke(Action action)
        {
            _control.BeginInvoke(action);
        }
    }
}

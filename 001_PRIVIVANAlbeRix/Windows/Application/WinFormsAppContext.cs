using System;

namespace PRIVIVAN.AlbeRix.Application
{
    /// <summary>
    /// The main window and UI thread of a WinForms program.
    /// </summary>
    public class WinFormsAppContext : IAppContext
    {
        public IntPtr MainWindowHandle { get; private set; }
        public IThreadContext MainWindowContext { get; private set; }

        public WinFormsAppContext(IntPtr mainWindowHandle, IThreadContext mainWindowContext)
        {
            MainWindowHandle = mainWindowHandle;
            MainWindowContext = mainWindowContext;
        }
    }
}

/*
 * Gives access to the main window's native handle and to an IThreadContext for running work on
 * that window's context.
 */
using System;
using PRIVIVAN.AlbeRix.UI.Screen;

namespace PRIVIVAN.AlbeRix.Application {
    public interface IAppContext {
        IntPtr MainWindowHandle { get; }
        IThreadContext MainWindowContext { get; }
    }
}

using System;
using PRIVIVAN.AlbeRix.UI;

namespace PRIVIVAN.AlbeRix.Platform
{
    public interface IPlatform
    {
        /// <summary>
        /// Gets application running time in milliseconds. Timer is system monotonic timer.
        /// </summary>
        long TickCount { get; }

        /// <summary>
        /// Loads dynamic library and gets it's handle
        /// </summary>
        /// <param name="path">Path to dynamic library</param>
        /// <returns>Handle to loaded dynamic library. Native object IntPtr, defined with nint.</returns>
        nint LoadLibrary(string path);

        void FreeLibrary(nint handle);
        nint GetProcAddress(nint handle, string function);

        void FocusApp();
        void SuspendDrawing(nint hwnd);
        void ResumeDrawing(nint hwnd);

        void Exit();
        void Message(string message);

        string GetStoragePath(Platform.StorageType type);

        Version GetApplicationVersion();

        /// <summary>
        /// Gets application name.
        /// </summary>
        string GetApplicationName();

        SystemInfo GetSystemInfo(bool refreshNow = true);

        IMessageBox GetMessageBox();

        IPlatformMessenger GetMessenger();

        void SetSysTimerMinResolution(int minResolutionMs);
        void ResetSysTimerMinResolution(int minResolutionMs);

        string GetPathForFileType(string fileType);
    }
}

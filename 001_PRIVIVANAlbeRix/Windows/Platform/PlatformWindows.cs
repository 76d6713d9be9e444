/*
 * Supplies the platform services of a WinForms program: timing, application identity, focus and
 * exit, storage folders, message boxes, native library loading and the cross-process messenger.
 * Work that touches forms goes through InvokeOnUiThread, which uses the main window's thread
 * context once App has one and otherwise runs on the caller's thread. The native library calls
 * choose between the dl functions and kernel32 by the reported OS. The messenger is created on
 * first request and shared by every instance in the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.UI;
using PRIVIVAN.AlbeRix.UI.Windows;

namespace PRIVIVAN.AlbeRix.Platform.Windows
{
    /// <summary>
    /// The platform of a WinForms program. The static methods are the ones App calls by reflection
    /// before any platform object exists.
    /// </summary>
    public class PlatformWindows : IPlatform
    {
        /// <summary>
        /// Static, so the process has one messenger, with one pair of sockets and one peer file,
        /// however many PlatformWindows objects exist.
        /// </summary>
        private static PlatformMessengerWindows _messenger;
        private static readonly object _messengerLock = new object();

        /// <summary>
        /// Cache that GetSystemInfo reuses when asked not to refresh.
        /// </summary>
        private SystemInfo _systemInfo;

        public long TickCount
        {
            get { return GetTickCountStatic(); }
        }

        /// <summary>
        /// Example: at a frequency of 10,000,000 ticks per second, a timestamp of 25,000,000 gives
        /// 25,000,000 × 0.0001 = 2500 ms. The count starts at an arbitrary point, so only
        /// differences carry meaning.
        /// </summary>
        public static long GetTickCountStatic()
        {
            // Stopwatch runs on the system's monotonic clock.
            return (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
        }

        public static Version GetApplicationVersionStatic()
        {
            var entry = Assembly.GetEntryAssembly();
            return entry != null ? entry.GetName().Version : new Version(0, 0, 0, 0);
        }

        public static string GetApplicationNameStatic()
        {
            var entry = Assembly.GetEntryAssembly();
            // The fallback is the name of the running process.
            return entry != null ? entry.GetName().Name : Process.GetCurrentProcess().ProcessName;
        }

        public static string GetApplicationLocationStatic()
        {
            var entry = Assembly.GetEntryAssembly();
            // This is the folder holding the entry assembly's file; the fallback is the app
            // domain's base directory.
            return entry != null ? Path.GetDirectoryName(entry.Location) : AppDomain.CurrentDomain.BaseDirectory;
        }

        public static void FocusAppStatic()
        {
            // Brings this process's first window to the front; a process without forms has nothing to focus.
            if (System.Windows.Forms.Application.OpenForms.Count > 0)
            {
                var form = System.Windows.Forms.Application.OpenForms[0];
                if (form.WindowState == FormWindowState.Minimized)
                {
                    // A minimized form is restored to its normal size before it is activated.
                    form.WindowState = FormWindowState.Normal;
                }
                form.Activate();
            }
        }

        public static void MessageStatic(string message)
        {
            // The caption is the application name.
            System.Windows.Forms.MessageBox.Show(message, GetApplicationNameStatic());
        }

        public nint LoadLibrary(string path)
        {
            // RTLD_NOW resolves every symbol at load time, so a missing symbol fails here and not
            // on its first call. Either function returns zero on failure.
            return IsUnix ? NativeMethods.dlopen(path, NativeMethods.RTLD_NOW) : NativeMethods.LoadLibrary(path);
        }

        public void FreeLibrary(nint handle)
        {
            if (IsUnix)
            {
                NativeMethods.dlclose(handle);
            }
            else
            {
                NativeMethods.FreeLibrary(handle);
            }
        }

        public nint GetProcAddress(nint handle, string function)
        {
            // Either call returns zero when the function isn't exported.
            return IsUnix ? NativeMethods.dlsym(handle, function) : NativeMethods.GetProcAddress(handle, function);
        }

        public void FocusApp()
        {
            // FocusAppStatic touches forms, so from another thread it is queued to the UI thread
            // and this returns before the focus changes.
            InvokeOnUiThread(FocusAppStatic);
        }

        public void SuspendDrawing(nint hwnd)
        {
            // Control.FromHandle gives null for a handle that isn't a WinForms control of this
            // process, so such a handle is ignored. Only layout is suspended; painting continues.
            Control.FromHandle(hwnd)?.SuspendLayout();
        }

        public void ResumeDrawing(nint hwnd)
        {
            var control = Control.FromHandle(hwnd);
            if (control != null)
            {
                control.ResumeLayout();
                // Invalidate(true) also repaints the child controls.
                control.Invalidate(true);
            }
        }

        public void Exit()
        {
            // Ends the message loop WinFormsStartup runs; called from any thread.
            InvokeOnUiThread(System.Windows.Forms.Application.Exit);
        }

        public void Message(string message)
        {
            MessageStatic(message);
        }

        public string GetStoragePath(Platform.StorageType type)
        {
            // Local selects the machine-local folder; every other storage type selects the roaming
            // application-data folder.
            var folder = type == Platform.StorageType.Local
                ? Environment.SpecialFolder.LocalApplicationData
                : Environment.SpecialFolder.ApplicationData;
            var path = Path.Combine(Environment.GetFolderPath(folder), GetApplicationNameStatic());
            // CreateDirectory does nothing when the folder exists, so each call makes sure the
            // path is there.
            Directory.CreateDirectory(path);
            return path;
        }

        public Version GetApplicationVersion()
        {
            return GetApplicationVersionStatic();
        }

        public string GetApplicationName()
        {
            return GetApplicationNameStatic();
        }

        public SystemInfo GetSystemInfo(bool refreshNow = true)
        {
            // With the default refreshNow a new SystemInfo is built on every call; false reuses
            // the last one and builds it only on the first call.
            if (_systemInfo == null || refreshNow)
            {
                _systemInfo = new SystemInfo();
            }
            return _systemInfo;
        }

        public IMessageBox GetMessageBox()
        {
            // A new box on each call; it holds no state.
            return new WinFormsMessageBox();
        }

        public IPlatformMessenger GetMessenger()
        {
            // The lock keeps two threads from each building a messenger, which would bind extra
            // sockets and replace this process's peer file.
            lock (_messengerLock)
            {
                if (_messenger == null)
                {
                    _messenger = new PlatformMessengerWindows();
                }
                return _messenger;
            }
        }

        public void SetSysTimerMinResolution(int minResolutionMs)
        {
            // The system timer here has no settable resolution.
        }

        public void ResetSysTimerMinResolution(int minResolutionMs)
        {
            // The system timer here has no settable resolution.
        }

        public string GetPathForFileType(string fileType)
        {
            // No program is known for the type: callers then open the file itself with the system's default.
            return null;
        }

        private static bool IsUnix
        {
            // Any other value, such as Win32NT, selects the kernel32 functions.
            get { return Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX; }
        }

        private static void InvokeOnUiThread(Action action)
        {
            var context = App.AppContext?.MainWindowContext;
            // Runs inline when there is no context yet or the caller is already on the UI thread;
            // otherwise BeginInvoke queues it and the caller doesn't wait.
            if (context != null && !context.IsSynchronized)
            {
                context.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        private static class NativeMethods
        {
            public const int RTLD_NOW = 2;

            /// <summary>
            /// libdl.so.2 is the Linux file name of the dynamic-linking library.
            /// </summary>
            [DllImport("libdl.so.2")]
            public static extern IntPtr dlopen(string fileName, int flags);

            [DllImport("libdl.so.2")]
            public static extern IntPtr dlsym(IntPtr handle, string symbol);

            [DllImport("libdl.so.2")]
            public static extern int dlclose(IntPtr handle);

            /// <summary>
            /// Unicode binds LoadLibraryW, so paths keep characters outside the ANSI code page.
            /// </summary>
            [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern IntPtr LoadLibrary(string fileName);

            /// <summary>
            /// Ansi, because GetProcAddress takes the function name only as an ANSI string.
            /// </summary>
            [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
            public static extern IntPtr GetProcAddress(IntPtr module, string procName);

            [DllImport("kernel32", SetLastError = true)]
            public static extern bool FreeLibrary(IntPtr module);
        }
    }
}

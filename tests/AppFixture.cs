using System;
using System.Diagnostics;
using System.Threading;
using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.SeldeNo;
using Xunit;

// The application, NLog's configuration, Controller's monitor and port 6006 are one per process: no two tests at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The one place where the test run starts the application: SeldeNo's own Main on an STA
    /// thread, which runs the message loop of the main window. Tests that need App.Instance join
    /// the "App" collection. At the end the application shuts down on its UI thread, which ends the
    /// loop and the thread; the test host goes on.
    /// </summary>
    public class AppFixture : IDisposable
    {
        private const int START_TIMEOUT_MS = 60000;
        private const int STOP_TIMEOUT_MS = 15000;
        private readonly Thread _uiThread;

        public AppFixture()
        {
            _uiThread = new Thread(SeldelioStartup.Main) { Name = "SeldeNo UI", IsBackground = true };
            _uiThread.SetApartmentState(ApartmentState.STA);
            _uiThread.Start();

            var watch = Stopwatch.StartNew();
            while (App.AppContext == null && _uiThread.IsAlive && watch.ElapsedMilliseconds < START_TIMEOUT_MS)
            {
                Thread.Sleep(50);
            }
            if (App.AppContext == null)
            {
                throw new InvalidOperationException("SeldeNo did not start.");
            }

            // Returns once the UI thread has finished the start and runs the message loop.
            App.AppContext.MainWindowContext.Invoke(() => { });
        }

        public void Dispose()
        {
            SeldelioApp.Instance.Disconnect();
            App.AppContext.MainWindowContext.Invoke(() => App.Shutdown(false));
            _uiThread.Join(STOP_TIMEOUT_MS);
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}

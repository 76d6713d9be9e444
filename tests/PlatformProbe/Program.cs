// A minimal WinForms application for tests/PlatformTests.cs, started in a process of its own through
// WinFormsStartup: it prints what the framework signals ("form" as argument gives it a main form that
// is an IWindow) and shuts down from a worker thread when the registered message "PlatformProbe.Ping"
// reaches its message filter.
using System;
using System.Threading;
using System.Windows.Forms;
using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.Platform;
using PRIVIVAN.AlbeRix.UI.AppWindow;

[assembly: PrimaryApp("PlatformProbe.ProbeApp, PlatformProbe", "PRIVIVAN.AlbeRix.Config.DefaultConfigWin, PRIVIVAN.AlbeRix.Windows")]

namespace PlatformProbe
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            var watchdog = new System.Threading.Timer(_ => Environment.Exit(3), null, 30000, Timeout.Infinite);
            AppWindow.WindowInitialized += e => Console.WriteLine("WINDOW INITIALIZED " + e.Window.Name);
            AppWindow.WindowLoaded += e => Console.WriteLine("WINDOW LOADED " + e.Window.Name);

            var withForm = args.Length > 0 && args[0] == "form";
            WinFormsStartup.GoMultiInstance("PlatformProbe", () => withForm ? new ProbeForm() : null);
            Console.WriteLine("ENDED windows=" + AppWindow.Windows.Count);
        }
    }

    class ProbeApp : DefaultApp, IMessageFilter
    {
        private PlatformMessage _ping;
        private int _uiThreadId;

        protected override void OnAppReady()
        {
            base.OnAppReady();
            _uiThreadId = Thread.CurrentThread.ManagedThreadId;
            _ping = Platform.GetMessenger().RegisterMessage("PlatformProbe.Ping");
            System.Windows.Forms.Application.AddMessageFilter(this);
            Console.WriteLine("READY " + Platform.GetType().Name + " context=" + (AppContext != null));
        }

        protected override void OnAppInitialized()
        {
            base.OnAppInitialized();
            Console.WriteLine("INITIALIZED");
        }

        public bool PreFilterMessage(ref Message m)
        {
            if (!Platform.GetMessenger().IsMessage(m.Msg, _ping))
            {
                return false;
            }
            Console.WriteLine($"PING {m.WParam} {m.LParam} uithread={Thread.CurrentThread.ManagedThreadId == _uiThreadId}");
            ThreadPool.QueueUserWorkItem(_ => App.Shutdown(false));
            return true;
        }
    }

    class ProbeForm : Form, IWindow
    {
        public ProbeForm()
        {
            Name = "ProbeWindow";
        }

        IWindow IWindow.Owner { get; set; }

        public object[] DisplayArgs { get; private set; }

        bool IWindow.ShowDialog(params object[] args)
        {
            DisplayArgs = args;
            return ShowDialog() == DialogResult.OK;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PRIVIVAN.AlbeRix.UI.AppWindow;
using PRIVIVAN.AlbeRix.UI.Screen;

namespace PRIVIVAN.AlbeRix.Application
{
    /// <summary>
    /// Starts a WinForms program: Startup creates the application, then the form function makes the
    /// main form (or none), the application is signalled ready on the UI thread and the message loop runs.
    /// </summary>
    public static class WinFormsStartup
    {
        public static void GoSingleInstance(string uniqueId, Func<Form> createForm, Startup.StartupOptions options = null, object[] configArgs = null)
        {
            Startup.GoSingleInstance(uniqueId, () => Run(createForm), options, configArgs);
        }

        public static void GoMultiInstance(string uniqueId, Func<Form> createForm, Startup.StartupOptions options = null, object[] configArgs = null)
        {
            Startup.GoMultiInstance(uniqueId, () => Run(createForm), options, configArgs);
        }

        private static bool Run(Func<Form> createForm)
        {
            Form form = createForm();

            // Without a form a hidden control carries the UI thread's handle.
            Control mainControl = form ?? new Control();
            var threadContext = new WinFormsThreadContext(mainControl);
            var appContext = new WinFormsAppContext(mainControl.Handle, threadContext);

            var window = form as IWindow;
            if (window != null)
            {
                AppWindow.RaiseWindowInitialized(new WindowInitializedEventArgs(window, null));
                form.Load += (s, e) => AppWindow.RaiseWindowLoaded(new WindowLoadedEventArgs(window, null));
            }

            App.SignalAppReady(new App.AppReadyEventArgs(appContext, form != null ? GetScreenContainers(form) : null));

            if (form != null)
            {
                System.Windows.Forms.Application.Run(form);
                // The loop ends when the main form closes (Mono's Application.Exit raises no FormClosed).
                if (window != null)
                {
                    AppWindow.WindowClosed(window);
                }
            }
            else
            {
                System.Windows.Forms.Application.Run(new ApplicationContext());
                mainControl.Dispose();
            }

            return true;
        }

        private static IList<IScreenContainerCtrl> GetScreenContainers(Control control)
        {
            var containers = new List<IScreenContainerCtrl>();
            var container = control as IScreenContainerCtrl;
            if (container != null)
            {
                containers.Add(container);
            }
            foreach (Control child in control.Controls)
            {
                containers.AddRange(GetScreenContainers(child));
            }
            return containers;
        }
    }
}

/*
 * Entry point: starts the main window as a single instance keyed by the id string. It enables
 * visual styles and GDI+ text defaults inside the form factory, just before AppMainWindow is
 * created, and names the NLog configuration file.
 */
using System;
using System.Windows.Forms;

using PRIVIVAN.AlbeRix.Application;

namespace PRIVIVAN.SeldeNo
{
    public class SeldelioStartup
    {
        [STAThread]
        public static void Main()
        {
            string id = "SeldeNo-5C0E6F1A-2B7D-4E8A-9F3C-7A1D2E4B6C80";
            Func<Form> formFunc = () =>
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                return new AppMainWindow();
            };
            WinFormsStartup.GoSingleInstance(id, formFunc, new Startup.StartupOptions() { LogConfigFileName = "NLog.SeldeNo.config" }, null);
        }
    }
}

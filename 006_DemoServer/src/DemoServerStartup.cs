/*
 * Entry point: hands the process to WinFormsStartup's single-instance start with a fixed id and
 * NLog config file; the form factory only sets visual styles and text rendering, then returns
 * null.
 */
using System;
using System.Windows.Forms;

using PRIVIVAN.AlbeRix.Application;

namespace DemoServer
{
    class DemoServerStartup
    {
        [STAThread]
        public static void Main()
        {
            string id = "IxveNo-0AF51135-0997-4BCC-88E7-4A286AA24EA9";
            Func<Form> formFunc = () =>
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                return null;
            };
            WinFormsStartup.GoSingleInstance(id, formFunc, new Startup.StartupOptions() { LogConfigFileName = "NLog.DemoServer.config" }, null);
        }
    }
}

using System.Windows.Forms;

namespace DemoServer.Forms
{
    /// <summary>
    /// The process's top-level window: shown once, then kept hidden while the server runs.
    /// </summary>
    class StartupForm : Form
    {
        public StartupForm()
        {
            Text = "DemoServer";
            ShowInTaskbar = false;
        }
    }
}

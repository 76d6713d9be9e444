using System.Windows.Forms;

using DemoServer.Apps;

namespace DemoServer.Forms
{
    /// <summary>
    /// The window of one loaded demo app: its name and its controllers, each with its communication switchable on and off.
    /// </summary>
    class ConfigForm : Form
    {
        private CheckedListBox _controllers;

        public ConfigForm(DemoApp app)
        {
            Text = (app != null ? app.AppName : "No app loaded");
            _controllers = new CheckedListBox() { Dock = DockStyle.Fill, CheckOnClick = true, DisplayMember = "Name" };
            Controls.Add(_controllers);

            if (app != null)
            {
                foreach (DemoController controller in app.Controllers.Values)
                {
                    _controllers.Items.Add(controller, controller.CommsEnabled);
                }
            }
            _controllers.ItemCheck += (s, e) => ((DemoController)_controllers.Items[e.Index]).CommsEnabled = (e.NewValue == CheckState.Checked);
        }
    }
}

/*
 * Builds the main form in code and forwards its buttons to the SeldelioApp singleton, whose events
 * come back to update the labels and the screens. The endpoint list is filled once on load. A
 * half-second timer polls the app for detected systems and demo mode until the form closes.
 * Changes of system state or controller configuration tear down and rebuild the screens in
 * ScreenContainer through the app's ScreenManager, on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using PRIVIVAN.AlbeRix.EndPoints;
using PRIVIVAN.AlbeRix.EndPoints.RP1210;
using PRIVIVAN.AlbeRix.Logging;
using PRIVIVAN.AlbeRix.UI.AppWindow;
using PRIVIVAN.SeldeNo.Properties;

namespace PRIVIVAN.SeldeNo
{
    /// <summary>
    /// The main window: the endpoints with the bus speed and Connect/Disconnect (and, while a demo
    /// endpoint is connected, its DemoServer's config window), the detected
    /// systems with Select/Deselect, and the screen container the selected system's screens show in.
    /// </summary>
    public class AppMainWindow : Form, IWindow
    {
        private readonly ComboBox _endPoints = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        private readonly ComboBox _speed = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
        private readonly Button _connect = new Button() { Text = "Connect", AutoSize = true };
        private readonly Button _disconnect = new Button() { Text = "Disconnect", AutoSize = true };
        private readonly Label _adapterState = new Label() { AutoSize = true, Anchor = AnchorStyles.Left };
        private readonly ListBox _systems = new ListBox() { Width = 260, Height = 50 };
        private readonly Button _select = new Button() { Text = "Select", AutoSize = true };
        private readonly Button _deselect = new Button() { Text = "Deselect", AutoSize = true };
        private readonly Label _systemState = new Label() { AutoSize = true, Anchor = AnchorStyles.Left };
        private readonly Button _demoConfig = new Button() { Text = "Demo config", AutoSize = true, Visible = false };
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread and may touch controls directly;
        /// 500 ms is how stale the systems list and demo button can get.
        /// </summary>
        private readonly Timer _systemsTimer = new Timer() { Interval = 500 };
        private List<SystemType> _shownSystems;

        public ScreenContainer ScreenContainer { get; } = new ScreenContainer() { Dock = DockStyle.Fill };
        public object[] DisplayArgs { get; private set; }

        public AppMainWindow()
        {
            Name = "AppMainWindow";
            Text = SeldelioApp.Instance.MainWindowCaption;
            Size = new Size(900, 600);

            _speed.DataSource = Enum.GetValues(typeof(SeldelioApp.ConnectionSpeed));
            var connection = new FlowLayoutPanel() { Dock = DockStyle.Top, AutoSize = true };
            connection.Controls.AddRange(new Control[] { _endPoints, _speed, _connect, _disconnect, _adapterState, _demoConfig });
            var systems = new FlowLayoutPanel() { Dock = DockStyle.Top, AutoSize = true };
            systems.Controls.AddRange(new Control[] { _systems, _select, _deselect, _systemState });
            // Docking lays out the last-added control first, so the connection row ends up at the
            // very top, the systems row below it, and the screen container fills what is left.
            Controls.Add(ScreenContainer);
            Controls.Add(systems);
            Controls.Add(connection);

            // The call is not awaited, so the handler returns at once; the adapter label changes
            // only when the app raises AdapterStateChanged.
            _connect.Click += (s, e) => SeldelioApp.Instance.ConnectAsync(_endPoints.SelectedItem as IEndPointInfo, (SeldelioApp.ConnectionSpeed)_speed.SelectedItem, false);
            _disconnect.Click += (s, e) => SeldelioApp.Instance.DisconnectAsync();
            _select.Click += (s, e) => { if (_systems.SelectedItem != null) SeldelioApp.Instance.SelectSystemAsync((SystemType)_systems.SelectedItem); };
            _deselect.Click += (s, e) => SeldelioApp.Instance.DeselectSystemAsync();
            _demoConfig.Click += (s, e) => SeldelioApp.Instance.ShowDemoConfig();
            _systemsTimer.Tick += (s, e) => { ShowDetectedSystems(); _demoConfig.Visible = SeldelioApp.Instance.DemoModeActive(); };

            // These events may be raised off the UI thread, so the label update is marshalled with
            // BeginInvoke, which does not wait for it.
            SeldelioApp.Instance.AdapterStateChanged += (s, e) => BeginInvoke((Action)(() => _adapterState.Text = e.AdapterState.ToString()));
            SeldelioApp.Instance.SystemStateChanged += App_SystemStateChanged;
            (SeldelioApp.Instance.Configuration as ISeldelioConfig).ControllerConfigurationChanged += Config_ControllerConfigurationChanged;
        }

        /// <summary>
        /// An IWindow view of the Form owner: reading gives null when the owner is not an IWindow,
        /// and assigning anything that is not a Form clears the owner.
        /// </summary>
        IWindow IWindow.Owner
        {
            get { return Owner as IWindow; }
            set { Owner = value as Form; }
        }

        bool IWindow.ShowDialog(params object[] args)
        {
            // Stored before the modal loop starts, so code running while the dialog is open can
            // read the arguments; the result is true only for DialogResult.OK.
            DisplayArgs = args;
            return ShowDialog() == DialogResult.OK;
        }

        /// <summary>
        /// Lists the endpoints of adapters and demo servers that can be connected.
        /// </summary>
        public void FindEndPoints()
        {
            try
            {
                // An array of the interface: Mono's binding takes the property from a list's first item.
                var endPoints = SeldelioApp.Instance.FindAvailableEndPoints(new List<Type>() { typeof(RP1210EndPoint), typeof(NetworkEndPoint) }).ToArray();
                _endPoints.DataSource = endPoints;
                _endPoints.DisplayMember = nameof(IEndPointInfo.Description);
                // The previous session's endpoint is matched by its Description. The saved speed
                // is restored only when that endpoint is still listed; otherwise the first entries
                // stay selected.
                var last = endPoints.FirstOrDefault(endPoint => endPoint.Description == AppSettings.Default.LastEndPoint);
                if (last != null)
                {
                    _endPoints.SelectedItem = last;
                    _speed.SelectedItem = AppSettings.Default.LastConnectionSpeed;
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged and leaves the endpoint list as it was, so the window
                // still opens.
                Log.AppLog.ErrorException("Failed to find endpoints.", ex);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            FindEndPoints();
            _systemsTimer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stopped on close so no later tick polls the app for a closed form.
            _systemsTimer.Stop();
            base.OnFormClosed(e);
        }

        private void ShowDetectedSystems()
        {
            // The systems of the current connection only.
            var detected = SeldelioApp.Instance.AdapterState == SeldelioApp.AdapterConnectionState.Connected ? SeldelioApp.Instance.DetectedSystems : null;
            // Compared by reference: the list is rebound only when the app hands back a different
            // list object or the connection drops to null. The copy, empty when null, keeps the
            // ListBox bound to its own list rather than the app's.
            if (detected != _shownSystems)
            {
                _shownSystems = detected;
                _systems.DataSource = new List<SystemType>(detected ?? new List<SystemType>());
            }
        }

        private void App_SystemStateChanged(object sender, SeldelioApp.SystemStateChangedEventArgs e)
        {
            BeginInvoke((Action)(() => _systemState.Text = e.ConnectionState + " " + e.System));
            // Without a selected system no screen is shown; the screens go while the link is still up.
            if (e.ConnectionState == SeldelioApp.SystemConnectionState.NotConnected)
            {
                // Invoke, unlike the BeginInvoke above, blocks this handler until the screens are
                // unregistered.
                Invoke((Action)(() => SeldelioApp.Instance.ScreenManager.UnregisterAllScreens()));
            }
        }

        private void Config_ControllerConfigurationChanged(ControllerConfigurationChangedArgs args)
        {
            Invoke((Action)(() =>
            {
                // Old screens are unregistered before the new controller's screens are registered,
                // and the active screen is activated last, after registration; Invoke runs all of
                // it on the UI thread while the handler waits.
                var manager = SeldelioApp.Instance.ScreenManager;
                manager.UnregisterAllScreens();
                if (args.NewController != null)
                {
                    (SeldelioApp.Instance.Configuration as ISeldelioConfig).RegisterControllerScreens(args.NewController);
                }
                if (args.ActiveScreen != null)
                {
                    manager.ActivateScreen(args.ActiveScreen);
                }
            }));
        }
    }
}

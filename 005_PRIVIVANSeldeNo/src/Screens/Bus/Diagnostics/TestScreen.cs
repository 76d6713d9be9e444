/*
 * Builds the test screen's controls in code and forwards each command to the TestScreenLogic that
 * the app configuration returns for this screen type. Each of the logic's message events feeds
 * ShowReceived, which keeps the last fields per message kind and sender and rewrites the text box.
 * The logic is activated after the screen is shown and deactivated before it is hidden. Reset
 * clears the fast flag and the received text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.UI.Screen;
using PRIVIVAN.SeldeNo.Controllers.Bus;
using PRIVIVAN.SeldeNo.Controllers.Bus.Messages;

namespace PRIVIVAN.SeldeNo.Screens.Bus.Diagnostics
{
	/// <summary>
	/// The bus system's test screen: system mode, height adjustments of each controller and what the
	/// controllers report while the screen is shown.
	/// </summary>
	public class TestScreen : UserControl, IScreen
	{
		private readonly ComboBox _mode = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList };
		private readonly ComboBox _controller = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList };
		private readonly ComboBox _position = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList };
		private readonly ComboBox _direction = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList };
		private readonly CheckBox _fast = new CheckBox() { Text = "Fast", AutoSize = true };
		private readonly TextBox _received = new TextBox() { Name = "Received", Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
		/// <summary>
		/// Keyed by message type and address and sorted, so the text box lists entries in key
		/// order; it is locked because both the message handlers and Reset change it.
		/// </summary>
		private readonly SortedDictionary<string, string> _lastReceived = new SortedDictionary<string, string>();
		private readonly TestScreenLogic _logic;

		public ScreenManager Manager { get; set; }
		public bool AllowClose { get; set; } = true;
		public nint GUIHandle { get { return Handle; } }
		public object GUIObject { get { return this; } }
		public string ScreenName { get { return "Suspension Test"; } }
		public IScreenLogic Logic { get { return _logic; } }
		public bool IsScreenEnabled { get { return Enabled; } }

		public TestScreen()
		{
			_mode.DataSource = Enum.GetValues(typeof(SSCmd1Message.SystemMode));
			// The choice is fixed to these three positions rather than taken from the enum.
			_controller.DataSource = new[] { BusController.ControllerPosition.Front, BusController.ControllerPosition.Center, BusController.ControllerPosition.Rear };
			_position.DataSource = Enum.GetValues(typeof(TestScreenLogic.AdjustmentPosition));
			_direction.DataSource = Enum.GetValues(typeof(TestScreenLogic.AdjustmentDirection));
			var setMode = new Button() { Text = "Set mode", AutoSize = true };
			var adjust = new Button() { Text = "Adjust", AutoSize = true };
			var halt = new Button() { Text = "Halt", AutoSize = true };
			var commands = new FlowLayoutPanel() { Dock = DockStyle.Top, AutoSize = true };
			commands.Controls.AddRange(new Control[] { _mode, setMode, _controller, _position, _direction, adjust, _fast, halt });
			Controls.Add(_received);
			Controls.Add(commands);

			// The logic is looked up by screen type and must be a TestScreenLogic, or the cast
			// throws; Initialize is given the same type.
			_logic = (TestScreenLogic)App.Instance.Configuration.GetLogic(typeof(TestScreen));
			_logic.Initialize(typeof(TestScreen));
			setMode.Click += (s, e) => _logic.SetSystemMode((SSCmd1Message.SystemMode)_mode.SelectedItem);
			adjust.Click += (s, e) => _logic.EnableAdjustment((BusController.ControllerPosition)_controller.SelectedItem,
			                                                  (TestScreenLogic.AdjustmentPosition)_position.SelectedItem,
			                                                  (TestScreenLogic.AdjustmentDirection)_direction.SelectedItem);
			_fast.CheckedChanged += (s, e) => _logic.EnableFastAdjustment(_fast.Checked);
			halt.Click += (s, e) => _logic.HaltAllAdjustments();

			_logic.AirSuspensionControl2Received += (s, address, msg) => ShowReceived(msg, address);
			_logic.AirSuspensionControl3Received += (s, address, msg) => ShowReceived(msg, address);
			_logic.AirSuspensionControl4Received += (s, address, msg) => ShowReceived(msg, address);
			_logic.Air1Received += (s, address, msg) => ShowReceived(msg, address);
			_logic.StatusReceived += (s, address, msg) => ShowReceived(msg, address);
			_logic.TargetHeightLevelsReceived += (s, address, msg) => ShowReceived(msg, address);
			_logic.TargetHeightConfigReceived += (s, address, msg) => ShowReceived(msg, address);
		}

		void IScreen.Show()
		{
			Show();
			// Activate follows Show and Deactivate precedes Hide, so the two calls bracket the
			// time the screen is visible.
			_logic.Activate(this);
		}

		void IScreen.Hide()
		{
			_logic.Deactivate(this);
			Hide();
		}

		public void Close()
		{
			// The screen is removed from its parent before it is disposed, so the container does
			// not keep a disposed control.
			Parent?.Controls.Remove(this);
			Dispose();
		}

		public void Reset()
		{
			// Unchecking raises CheckedChanged if the box was checked, so Reset then also calls
			// EnableFastAdjustment(false).
			_fast.Checked = false;
			lock (_lastReceived)
				_lastReceived.Clear();
			_received.Clear();
		}

		public void SetEnabled(bool enabled)
		{
			Enabled = enabled;
		}

		public void OnScreenChanged(ScreenManager.ScreenChangedEventArgs args)
		{
		}

		public T GetControl<T>(string name) where T : class
		{
			// Searches child controls at any depth by Name; "Received" returns the text box, and
			// null comes back when nothing matches or the type differs.
			return Controls.Find(name, true).FirstOrDefault() as T;
		}

		/// <summary>
		/// Lists, per kind of message and controller address, the fields of the last message.
		/// </summary>
		private void ShowReceived(object message, int address)
		{
			string text;
			lock (_lastReceived)
			{
				// A message from address 5 gets the key of its type name followed by " from 0x05".
				// Each property is printed as "Name = value", and a newer message of the same kind
				// and address replaces the old line.
				var key = string.Format("{0} from 0x{1:X2}", message.GetType().Name, address);
				_lastReceived[key] = string.Join(", ", message.GetType().GetProperties().Select(p => p.Name + " = " + p.GetValue(message)));
				text = string.Join(Environment.NewLine, _lastReceived.Select(c => c.Key + ": " + c.Value));
			}
			// BeginInvoke puts the update on the UI thread whatever thread raised the event; it is
			// skipped before the handle exists or after disposal, because BeginInvoke needs a live
			// handle.
			if (IsHandleCreated && !IsDisposed)
				BeginInvoke((Action)(() => _received.Text = text));
		}
	}
}

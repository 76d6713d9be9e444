/*
 * Drives a bus diagnostics screen. On activation it creates adjustment state for the Front, Center
 * and Rear controllers. It then starts a 500 ms timer that polls each bus controller for status
 * and suspension data, subscribes to incoming J1939 packets, and starts a 100 ms timer that keeps
 * resending each controller's current adjustment command. Incoming packets are matched by PGN,
 * decoded and re-raised as typed events carrying the source address. Public methods change the
 * adjustment state under _syncLock, which both timer callbacks also take, and deactivation undoes
 * the setup.
 */
using PRIVIVAN.AlbeRix.Base;
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using static PRIVIVAN.AlbeRix.Logging.Log;
using PRIVIVAN.AlbeRix.UI.Screen;
using PRIVIVAN.SeldeNo.Controllers.Bus;
using PRIVIVAN.SeldeNo.Controllers.Bus.Messages;
using System;
using System.Collections.Generic;
using System.Threading;

namespace PRIVIVAN.SeldeNo.Screens.Bus.Diagnostics
{
	public class TestScreenLogic : BaseScreenLogic
	{
		public enum AdjustmentPosition
        {
			None,
			LeftWheel,
			RightWheel,
			Axle
        }

		public enum AdjustmentDirection
		{
			Raise,
			Lower
		}

		private class ControllerAdjustments
        {
			public AdjustmentPosition Position { get; set; }
			public AdjustmentDirection Direction { get; set; }
        }

		/// <summary>
		/// Period in milliseconds of the adjustment timer, used as both its first delay and its
		/// interval.
		/// </summary>
		private const int TIMER_FREQ = 100;
		private System.Threading.Timer _timer;
		private System.Threading.Timer _reqTimer;

		/// <summary>
		/// Created in OnActivated, so the adjustment methods and OnTimer need the screen to have
		/// been activated first.
		/// </summary>
		private Dictionary<BusController.ControllerPosition, ControllerAdjustments> Adjustments { get; set; }
		/// <summary>
		/// Read by GetAdjustment to choose between the Fast and Slow command variants.
		/// </summary>
		public bool UseFastAdjustment { get; private set; }

		/// <summary>
		/// Each event passes this logic object, the packet's source address and the decoded
		/// message.
		/// </summary>
		public event Action<object, int, AirSuspensionControl2Message>  AirSuspensionControl2Received;
		public event Action<object, int, AirSuspensionControl3Message>  AirSuspensionControl3Received;
		public event Action<object, int, AirSuspensionControl4Message>  AirSuspensionControl4Received;
		public event Action<object, int, Air1Message>					Air1Received;
		public event Action<object, int, StatusMessage>					StatusReceived;
		public event Action<object, int, TargetHeightLevelsMessage>		TargetHeightLevelsReceived;
		public event Action<object, int, TargetHeightConfigMessage>		TargetHeightConfigReceived;

		public TestScreenLogic()
		{
		}

		/// <summary>
		/// Sends the mode once and immediately to every available controller that is a
		/// BusController, without taking _syncLock.
		/// </summary>
		public void SetSystemMode(SSCmd1Message.SystemMode mode)
        {
			foreach (var item in SeldelioApp.Instance.AvailableControllers)
			{
				var busCtrl = item as BusController;
				if (busCtrl != null)
				{
					var packet = SSCmd1Message.Create(busCtrl.SourceAddress, busCtrl.DestAddress, mode);
					busCtrl.J1939.Send(packet);
				}
			}
        }

		private object _syncLock = new object();

		/// <summary>
		/// Only records the requested movement; OnTimer sends the matching command on its next tick
		/// and every tick after that. Positions without a dictionary entry are ignored.
		/// </summary>
		public void EnableAdjustment(BusController.ControllerPosition position, AdjustmentPosition adjustmentPosition, AdjustmentDirection direction)
		{
			lock (_syncLock)
			{
				if (Adjustments.ContainsKey(position))
				{
					Adjustments[position].Position = adjustmentPosition;
					Adjustments[position].Direction = direction;
				}
			}
		}

		public void EnableFastAdjustment(bool useFast)
        {
			lock (_syncLock)
			{
				UseFastAdjustment = useFast;
			}
		}

		/// <summary>
		/// Setting Position to None makes later timer ticks keep sending HaltAll, and HaltAll is
		/// also sent immediately to each controller that BusController.Get finds.
		/// </summary>
		public void HaltAllAdjustments()
        {
			lock (_syncLock)
			{
				foreach (var item in Adjustments)
				{
					item.Value.Position = AdjustmentPosition.None;
					var ctrl = BusController.Get(item.Key);
					if (ctrl != null)
					{
						var packet = SSCmd1Message.Create(ctrl.SourceAddress, ctrl.DestAddress, SSCmd1Message.Adjustments.HaltAll);
						ctrl.J1939.Send(packet);
					}
				}
			}
        }

		private void StartRequests()
		{
			// A due time of 0 fires the first request round at once, then every 500 ms.
			_reqTimer = new System.Threading.Timer(OnRequestTimer, null, 0, 500);
		}

		private void StopRequests()
		{
			lock (_syncLock)
			{
				if (_reqTimer != null)
				{
					// Runs under _syncLock, so a request round already inside the lock finishes
					// before the timer is disposed.
					_reqTimer.Change(Timeout.Infinite, Timeout.Infinite);
					_reqTimer.Dispose();
					_reqTimer = null;
				}
			}
		}

		private void OnRequestTimer(object state)
		{
			lock (_syncLock)
			{
				// An exception skips the remaining controllers for this round, and the next tick
				// tries again.
				try
				{
					foreach (var item in SeldelioApp.Instance.AvailableControllers)
					{
						if (item is BusController)
						{
							var busCtrl = item as BusController;
							busCtrl.RequestStatusMessage();
							busCtrl.RequestAirSuspCtrl3();
							busCtrl.RequestAirSuspCtrl4();
							busCtrl.RequestTargetHeightLevels();
							busCtrl.RequestTargetHeightConfig();
						}
					}
				}
				catch (Exception ex)
				{ }
			}
        }

		protected override void OnActivated()
		{
			base.OnActivated();

			// Rebuilt on every activation, so each position starts at None (the enum's first
			// member) with Direction Raise.
			Adjustments = new Dictionary<BusController.ControllerPosition, ControllerAdjustments>();
			Adjustments.Add(BusController.ControllerPosition.Front, new ControllerAdjustments());
			Adjustments.Add(BusController.ControllerPosition.Center, new ControllerAdjustments());
			Adjustments.Add(BusController.ControllerPosition.Rear, new ControllerAdjustments());

			StartRequests();

			SeldelioApp.Instance.J1939.PacketReceived += J1939_PacketReceived;
			// Created stopped; Change makes the first tick come after TIMER_FREQ ms and then
			// repeat at that period.
			_timer = new System.Threading.Timer(OnTimer);
			_timer.Change(TIMER_FREQ, TIMER_FREQ);
		}

        protected override void OnDeactivated()
		{
			base.OnDeactivated();

			// Unsubscribed first so no packet events arrive while the timers are being torn down.
			SeldelioApp.Instance.J1939.PacketReceived -= J1939_PacketReceived;

			StopRequests();

			if (_timer != null)
			{
				// Stopped outside the lock, then disposed inside it so a running OnTimer completes
				// first.
				_timer.Change(Timeout.Infinite, Timeout.Infinite);
				lock (_syncLock)
				{
					_timer.Dispose();
					_timer = null;
				}
			}
		}

		private void J1939_PacketReceived(object sender, J1939PacketReceivedEventArgs e)
		{
			// In PDU1 packets the low PGN byte is the destination address, so it is masked off
			// before matching. For example, 0x00EA17 becomes 0x00EA00. PDU2 PGNs are matched
			// unchanged.
			int pgn = ((e.Packet.PduFormat == PduFormat.PDU1) ? e.Packet.PGN & 0xFFFF00 : e.Packet.PGN);

			switch (pgn)
			{
				// Control 3 and Control 4 each have a standard and a center PGN, and both go to
				// the same event; subscribers tell the sources apart by address.
				case AirSuspensionControl3Message.PGN_Standard:	// Air Suspension Control 3
					OnAirSuspensionControl3(e.Packet.SourceAddress, AirSuspensionControl3Message.Create(e.Packet.Data));
					break;
				// The PS byte cleared by the mask is passed separately to this message's Create.
				case AirSuspensionControl2Message.PGN:	// Air Suspension Control 2
					OnAirSuspensionControl2(e.Packet.SourceAddress, AirSuspensionControl2Message.Create(e.Packet.Ps, e.Packet.Data));
					break;
				case AirSuspensionControl3Message.PGN_Center:	// Air Suspension Control 3
					OnAirSuspensionControl3(e.Packet.SourceAddress, AirSuspensionControl3Message.Create(e.Packet.Data));
					break;
				case AirSuspensionControl4Message.PGN_Standard:
					OnAirSuspensionControl4(e.Packet.SourceAddress, AirSuspensionControl4Message.Create(e.Packet.Data));
					break;
				case AirSuspensionControl4Message.PGN_Center:
					OnAirSuspensionControl4(e.Packet.SourceAddress, AirSuspensionControl4Message.Create(e.Packet.Data));
					break;
				case StatusMessage.PGN:
					OnStatus(e.Packet.SourceAddress, StatusMessage.Create(e.Packet.Data));
					break;
				case Air1Message.PGN:
					OnAir1(e.Packet.SourceAddress, Air1Message.Create(e.Packet.Data));
					break;
				case TargetHeightLevelsMessage.PGN:	// TargetHeight2 (Levels)
					OnTargetHeightLevels(e.Packet.SourceAddress, TargetHeightLevelsMessage.Create(e.Packet.Data));
					break;
				case TargetHeightConfigMessage.PGN:
					OnTargetHeightConfig(e.Packet.SourceAddress, TargetHeightConfigMessage.Create(e.Packet.Data));
					break;
				// Recognized but ignored; PGNs with no case are dropped silently.
				case ModeStatusMessage.PGN:
					break;
			}
		}

		/// <summary>
		/// Each of these handlers raises its event on the packet-receiving thread without taking
		/// _syncLock.
		/// </summary>
		private void OnAirSuspensionControl2(int address, AirSuspensionControl2Message msg)
		{
			AirSuspensionControl2Received?.Invoke(this, address, msg);
		}

		private void OnAirSuspensionControl3(int address , AirSuspensionControl3Message msg)
		{
			AirSuspensionControl3Received?.Invoke(this, address, msg);
		}

		private void OnAirSuspensionControl4(int address, AirSuspensionControl4Message msg)
		{
			AirSuspensionControl4Received?.Invoke(this, address, msg);
		}

		private void OnStatus(int address, StatusMessage msg)
		{
			StatusReceived?.Invoke(this, address, msg);
		}

		private void OnAir1(int address, Air1Message msg)
        {
			Air1Received?.Invoke(this, address, msg);
		}

		private void OnTargetHeightLevels(int address, TargetHeightLevelsMessage msg)
        {
			TargetHeightLevelsReceived?.Invoke(this, address, msg);
		}

		private void OnTargetHeightConfig(int address, TargetHeightConfigMessage msg)
        {
			TargetHeightConfigReceived?.Invoke(this, address, msg);
		}

		/// <summary>
		/// On every tick each controller that BusController.Get finds receives a command. That is
		/// the mapped adjustment while a position is set, otherwise HaltAll, so a controller with
		/// no request keeps receiving halts. Exceptions are logged and the timer keeps running.
		/// </summary>
		private void OnTimer(object state)
		{
			try
			{
				lock (_syncLock)
				{
					foreach (var ctrl in Adjustments)
					{
						var controller = BusController.Get(ctrl.Key);

						if (controller != null)
						{
							if (ctrl.Value.Position != AdjustmentPosition.None)
							{
								var packet = SSCmd1Message.Create(controller.SourceAddress, controller.DestAddress, GetAdjustment(ctrl.Value.Position, ctrl.Value.Direction));
								controller.J1939.Send(packet);
							}
							else
							{
								var packet = SSCmd1Message.Create(controller.SourceAddress, controller.DestAddress, SSCmd1Message.Adjustments.HaltAll);
								controller.J1939.Send(packet);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				AppLog.ErrorException("Error in TestLogic timer.", ex);
			}
		}

		/// <summary>
		/// Maps position, direction and the fast flag to a command. For example, Axle with Lower
		/// and UseFastAdjustment false returns AxleLowerSlow. None returns HaltAll whatever the
		/// other values are.
		/// </summary>
		private SSCmd1Message.Adjustments GetAdjustment(AdjustmentPosition position, AdjustmentDirection direction)
		{
			if (position == AdjustmentPosition.None)
			{
				return SSCmd1Message.Adjustments.HaltAll;
			}

			if (UseFastAdjustment)
			{
				if (direction == AdjustmentDirection.Raise)
				{
					if (position == AdjustmentPosition.Axle)
						return SSCmd1Message.Adjustments.AxleRaiseFast;
					else if (position == AdjustmentPosition.LeftWheel)
						return SSCmd1Message.Adjustments.LeftRaiseFast;
					else if (position == AdjustmentPosition.RightWheel)
						return SSCmd1Message.Adjustments.RightRaiseFast;
				}
				else if (direction == AdjustmentDirection.Lower)
				{
					if (position == AdjustmentPosition.Axle)
						return SSCmd1Message.Adjustments.AxleLowerFast;
					else if (position == AdjustmentPosition.LeftWheel)
						return SSCmd1Message.Adjustments.LeftLowerFast;
					else if (position == AdjustmentPosition.RightWheel)
						return SSCmd1Message.Adjustments.RightLowerFast;
				}
			}
			else
			{
				if (direction == AdjustmentDirection.Raise)
				{
					if (position == AdjustmentPosition.Axle)
						return SSCmd1Message.Adjustments.AxleRaiseSlow;
					else if (position == AdjustmentPosition.LeftWheel)
						return SSCmd1Message.Adjustments.LeftRaiseSlow;
					else if (position == AdjustmentPosition.RightWheel)
						return SSCmd1Message.Adjustments.RightRaiseSlow;
				}
				else if (direction == AdjustmentDirection.Lower)
				{
					if (position == AdjustmentPosition.Axle)
						return SSCmd1Message.Adjustments.AxleLowerSlow;
					else if (position == AdjustmentPosition.LeftWheel)
						return SSCmd1Message.Adjustments.LeftLowerSlow;
					else if (position == AdjustmentPosition.RightWheel)
						return SSCmd1Message.Adjustments.RightLowerSlow;
				}
			}
			// Reached only for enum values outside the declared members, for example an integer
			// cast to AdjustmentPosition or AdjustmentDirection.
			throw new AlbeRixException("Invalid adjustment");
		}
	}
}

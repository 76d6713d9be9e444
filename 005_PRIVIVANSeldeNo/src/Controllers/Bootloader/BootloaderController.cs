/*
 * A SeldelioController for a device with no specific support: both constructors call Init to set
 * its Name, Connect reports Ready from a pool thread a second later unless it was disconnected
 * meanwhile, Disconnect reports Disconnected at once, and fault-code lookups return a generic text.
 */
using System;
using System.ComponentModel;
using System.Threading;
using PRIVIVAN.AlbeRix.Controllers;
using PRIVIVAN.AlbeRix.Controllers.DataRequester;
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using PRIVIVAN.AlbeRix.ComEngine.J1939.Services;

namespace PRIVIVAN.SeldeNo.Controllers.Bootloader
{
	public class BootloaderController : SeldelioController
	{
		#region Implementation

		/// <summary>
		/// Description.
		/// </summary>
		public override string Description
		{
			get
			{
				return "Unknown Product (" + NetworkLocation + ")";
			}
		}

		/// <summary>
		/// Requester.
		/// </summary>
		public override IDataRequester Requester
		{
			get
			{
				throw new NotImplementedException();
				
			}
		}


		/// <summary>
		/// Constructor.
		/// </summary>
		public BootloaderController(J1939Engine engine, byte destAddress, byte sourceAddress) :
			base(engine, destAddress, sourceAddress)
		{
			Init();
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public BootloaderController(J1939Engine engine) :
			base(engine)
		{
			Init();
		}

		#endregion

		#region Methods

		#region Public (implement overrides)

		/// <summary>
		/// Connect.
		/// </summary>
		public override void Connect()
		{
			base.Connect();

			// Ready is raised on a thread-pool thread after base.Connect returns, so handlers run
			// off the caller's thread and Connect itself does not block for the second; a Disconnect
			// within that second leaves the controller disconnected.
			ThreadPool.QueueUserWorkItem((x) =>
				{
					Thread.Sleep(1000);
					if (State == AlbeRix.Controllers.ControllerState.Connecting)
						OnStateChanged(new ControllerStateChangedEventArgs(AlbeRix.Controllers.ControllerState.Ready));
				});
		}


		/// <summary>
		/// Disconnect.
		/// </summary>
		public override void Disconnect()
		{
			base.Disconnect();
			// Unlike Connect, this event is raised synchronously on the caller's thread, after
			// base.Disconnect.
			OnStateChanged(new ControllerStateChangedEventArgs(AlbeRix.Controllers.ControllerState.Disconnected));
		}


		public override DtcInfo GetCodeDescription(int spn, int fmi)
		{
			DtcInfo retVal = new DtcInfo();

			retVal.Spn = spn;
			retVal.Fmi = fmi;

			// Both texts are identical, e.g. spn 100, fmi 1 gives No description available.
			// (SPN=100/FMI=1).
			retVal.Description = $"No description available. (SPN={spn}/FMI={fmi})";
			retVal.ShortDescription = $"No description available. (SPN={spn}/FMI={fmi})";

			return retVal;
		}

		#endregion
		#region Private

		private void Init()
		{
			Name = "Unknown Product";
		}

		#endregion
		#endregion
	}

}

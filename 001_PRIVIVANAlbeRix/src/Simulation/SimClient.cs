/*
 * Wraps an already running process, given by its id. Create hooks that process's exit and opens
 * the memory-mapped message channel named after its id. Exit is reported through
 * SimClientProcessExited, and Close releases only the channel.
 */
using System;
using System.Diagnostics;
using PRIVIVAN.AlbeRix.Ipc;

namespace PRIVIVAN.AlbeRix.Simulation
{
	public class SimClient
	{
		private Process _ownerProcess;
		private int _processId;

		public event Action<SimClient> SimClientProcessExited;

		public SimServerComChannel ComChannel { get; private set; }
		public int ProcessId
		{
			get { return _processId; }
		}

		private SimClient() { }

		public static SimClient Create(int processId, int comChannelSize)
		{
			SimClient client = new SimClient();
			client._processId = processId;

			// GetProcessById throws when no process has this id, so Create fails before any
			// channel is opened.
			client._ownerProcess = GetProcess(processId);
			// Without EnableRaisingEvents the Process object never raises Exited, and the handler
			// below would not run.
			client._ownerProcess.EnableRaisingEvents = true;
			client._ownerProcess.Exited += (s, e) => client.OnProcessExited();

			client.ComChannel = new SimServerComChannel();
			client.ComChannel.Open(processId, comChannelSize);

			return client;
		}

        public void Close()
        {
            if (ComChannel.ChannelState == SimServerComChannel.ChannelStates.Open)
            {
                ComChannel.Close();
            }
        }

		private static Process GetProcess(int processId)
		{
			return Process.GetProcessById(processId);
		}

		private void OnProcessExited()
		{

			// Exceptions thrown by subscribers are swallowed here, so they do not escape the
			// Process exit callback.
			try
			{
				SimClientProcessExited?.Invoke(this);
			}
			catch (Exception)
			{
			}
		}
	}
}

/*
 * Sets up and tears down the demo server around the platform app lifecycle. Once ready, it reads
 * command-line settings, optionally shuts down when a parent process exits, registers the demo
 * apps, and starts a network server whose connect and disconnect events update the shared state.
 * Simulation processes talk to it through two registered window messages caught by a message
 * filter: an init message creates a SimClient with a com channel and sends back the network
 * address, and later messages read one request from that channel to show a config form or load an
 * app for a network client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using PRIVIVAN.AlbeRix.ComLinks;
using PRIVIVAN.AlbeRix.Logging;
using PRIVIVAN.AlbeRix.Net;
using PRIVIVAN.AlbeRix.Platform;
using PRIVIVAN.AlbeRix.Simulation;
using PRIVIVAN.AlbeRix.Simulation.Network;

using DemoServer.Data;
using DemoServer.Apps;
using DemoServer.Forms;

using PRIVIVAN.SeldeNo.DemoServer;
using System.Net;

namespace DemoServer
{
    class DemoServerApp : DefaultApp
    {
        /// <summary>
        /// Com channel size used when no comchannelsize argument is given.
        /// </summary>
        private const int DEFAULT_COMCHANNEL_SIZE = 5000;

        private MessageFilter _messageFilter;
        private PlatformMessage _simServerMsg;
        private PlatformMessage _simServerInitMsg;
        private bool _autoShutdown;
        private int? _parentPid;
        private int? _comChannelSize;
        /// <summary>
        /// Taken only around disconnect handling and shutdown; Connected events and window messages
        /// reach State without it.
        /// </summary>
        private object _stateLock = new object();

        private DemoServerState State { get; set; }

        private StartupForm _startupForm;
        private NetworkServer _networkServer;

        /*---------------------------------------------------------------------
         * Public Methods
         *-------------------------------------------------------------------*/
        public DemoServerApp() : base()
        { }

        /// <summary>
        /// ProcessCommandLine must run before the auto-shutdown check, and State with its app
        /// registry is built before the message filter and network server are hooked, since both
        /// handlers read State.
        /// </summary>
        protected override void OnAppReady()
        {
            base.OnAppReady();

            ProcessCommandLine();

            if (_autoShutdown)
            {
                if (_parentPid.HasValue)
                {
                    Process parentProcess = GetProcess(_parentPid.Value);
                    if (parentProcess != null)
                    {
                        // Exited is raised only when EnableRaisingEvents is true, and then on a
                        // thread pool thread. If the parent is already gone, GetProcess returns
                        // null and no watch is set.
                        parentProcess.EnableRaisingEvents = true;
                        parentProcess.Exited += ParentProcess_Exited;
                    }
                }
            }

            State = new DemoServerState();
            
            RegisterApps();

            _startupForm = new StartupForm();
            _startupForm.TopLevel = true;
            // Show followed by Hide creates the form's window without leaving it on screen.
            _startupForm.Show();
            _startupForm.Hide();
            
            // Both message ids are matched in DemoServerApp_OnMessage.
            _simServerMsg = App.Instance.Platform.GetMessenger().RegisterMessage("PRIVIVAN.AlbeRix.SimServer.SimServerMsg");
            _simServerInitMsg = App.Instance.Platform.GetMessenger().RegisterMessage("PRIVIVAN.AlbeRix.SimServer.SimServerInitMsg");
            
            _messageFilter = new MessageFilter();
            _messageFilter.OnMessage += DemoServerApp_OnMessage;
            
            // The filter sees each message of this thread's message loop before it is dispatched.
            System.Windows.Forms.Application.AddMessageFilter(_messageFilter);

            _networkServer = new NetworkServer();
            _networkServer.ClientEventReceived += _networkServer_ClientEventReceived;
            // IPAddress.Parse and Convert.ToInt32 throw on malformed configuration values, e.g. a
            // port of "60o6".
            _networkServer.Start(System.Net.IPAddress.Parse(Global.Configuration.NetworkAddress), Convert.ToInt32(Global.Configuration.NetworkPort));
        }

        protected override void OnShuttingDown(App.ShutdownEventArgs args)
        {
            // Failures while stopping the network server are ignored so the state teardown below
            // still runs.
            base.OnShuttingDown(args);
            
            if (_networkServer != null)
            {
                try { _networkServer.Stop(); } catch (Exception) { /* do nothing */ }
            }

            /* a client's disconnect, seen on a network thread, may unload its app at the same time */
            lock (_stateLock)
            {
                State.Apps.UnloadAllApps();
                State.NetClients.DisconnectAll();
                State.SimClients.DeleteAll();
            }
        }

        /*---------------------------------------------------------------------
         * Non-Public Methods
         *-------------------------------------------------------------------*/
        private bool DemoServerApp_OnMessage(Message msg)
        {
            // Returning true consumes the message; exceptions are logged and the message is passed
            // on. For the init message LParam carries the announcing process ID; for the other,
            // WParam names the target process and LParam the sender, so a sender with no
            // SimClient, or an empty channel, still consumes the message.
            try
            {
                if (App.Instance.Platform.GetMessenger().IsMessage(msg.Msg, _simServerInitMsg))
                {
                    NewSimClient(msg.LParam.ToInt32());
                    return true;
                }
                if (App.Instance.Platform.GetMessenger().IsMessage(msg.Msg, _simServerMsg))
                {
                    if (IsMessageForProcess(msg))
                    {
                        /* get the process that sent the message */
                        SimClient simClient = State.SimClients.Get(msg.LParam.ToInt32());

                        /* process message */
                        if (simClient != null)
                        {
                            // Reads one request per window notification.
                            SimServerMessage m = simClient.ComChannel.ReadMessage();
                            if (m != null)
                            {
                                if (m is PRIVIVAN.SeldeNo.DemoServer.Messages.ShowConfigMessage)
                                {
                                    OnShowConfigMessage(simClient, (m as PRIVIVAN.SeldeNo.DemoServer.Messages.ShowConfigMessage));
                                }
                                else if (m is SimServerLoadAppMessage)
                                {
                                    OnLoadAppMessage(simClient, (m as SimServerLoadAppMessage));
                                }
                            }
                        }
                        return true;
                    }
                }

                return false;
            }
            catch (Exception e)
            {
                Log.AppLog.ErrorException("Error processing window message.", e);
                return false;
            }
        }

        private void NewSimClient(int processId)
        {
            // Repeated announcements from the same PID are ignored. If the process can't be found,
            // the fresh entry is deleted and an exception raised, which DemoServerApp_OnMessage
            // logs; otherwise the client is told the configured address and port.
            if (State.SimClients.Get(processId) == null)
            {
                /* create a new simclient */
                SimClient simClient = State.SimClients.Create(processId, _comChannelSize.HasValue ? _comChannelSize.Value : DEFAULT_COMCHANNEL_SIZE);
                simClient.SimClientProcessExited += SimClientProcessExited;

                if (GetProcess(simClient.ProcessId) != null)
                {
                    /* send configuration information to process */
                    SimServerNetworkInitMessage m = new SimServerNetworkInitMessage();
                    m.NetworkAddress = Global.Configuration.NetworkAddress;
                    m.NetworkPort = Global.Configuration.NetworkPort;
                    simClient.ComChannel.SendMessage(m);
                }
                else
                {
                    DeleteSimClient(simClient.ProcessId);
                    throw new Exception("Failed to create SimClient.");
                }
            }
        }

        private void DeleteSimClient(int processId)
        {
            // Failures, such as the entry already being gone, are ignored, so both the exit
            // handler and NewSimClient's cleanup can call this.
            try
            {
                State.SimClients.Delete(processId);
            }
            catch (Exception)
            { /* do nothing */ }
        }

        private void OnShowConfigMessage(SimClient client, PRIVIVAN.SeldeNo.DemoServer.Messages.ShowConfigMessage msg)
        {
            // Searches only loaded apps, by AppName; if none matches, the form receives null.
            ConfigForm cf = new ConfigForm(State.Apps.GetAppByAppName(msg.ConfigName));
            cf.Show();
        }

        private void OnLoadAppMessage(SimClient client, SimServerLoadAppMessage msg)
        {
            // Each LoadApp call makes a new instance; an unknown app name does nothing, and an
            // unknown client ID leaves the app loaded with no client.
            DemoApp app = State.Apps.LoadApp(msg.AppName);
            if (app != null)
            {
                NetworkClient c = State.NetClients.Get(msg.ClientId);
                if (c != null)
                {
                    app.AddClient(c);
                }
            }
        }

        private void _networkServer_ClientEventReceived(NetworkClient client, NetworkServer.ClientEvent clientEvent)
        {
            // On disconnect, apps drop the client first, shutting down any left with none, before
            // the client itself is disconnected. Exceptions, e.g. a duplicate client ID on Add,
            // are swallowed.
            try
            {
                switch (clientEvent.Event)
                {
                    case NetworkServer.ClientEvent.EventType.Connected:
                        State.NetClients.Add(client);
                        break;
                    case NetworkServer.ClientEvent.EventType.Disconnected:
                        lock (_stateLock)
                        {
                            State.Apps.NetClientDisconnected(client);
                            State.NetClients.Disconnect(client.Id);
                        }
                        break;
                }
            }
            catch (Exception) { /* do nothing */ }
        }

        /*---------------------------------------------------------------------
         * Event Handlers
         *-------------------------------------------------------------------*/
        private static void ParentProcess_Exited(object sender, EventArgs e)
        {
            // Registered only when autoshutdown is set and the parent PID resolves to a running
            // process.
            App.Shutdown(false);
        }

        private void SimClientProcessExited(SimClient client)
        {
            try
            {
                DeleteSimClient(client.ProcessId);
            }
            catch (Exception)
            { /* do nothing */ }
        }

        /*---------------------------------------------------------------------
         * Private Methods
         *-------------------------------------------------------------------*/
        private void ProcessCommandLine()
        {
            // Keys are compared case-sensitively; autoshutdown is true for any casing of "true",
            // e.g. "TRUE", and false otherwise. Non-numeric parentpid or comchannelsize values
            // throw FormatException out of OnAppReady. _comChannelSize is not reset here, so it
            // stays null when absent.
            _autoShutdown = false;
            _parentPid = null;

            foreach (KeyValuePair<string, string> setting in App.CommandLine)
            {
                if (setting.Key == "autoshutdown")
                {
                    _autoShutdown = (setting.Value.ToLower() == "true" ? true : false);
                }
                else if (setting.Key == "parentpid")
                {
                    _parentPid = Convert.ToInt32(setting.Value);
                }
                else if (setting.Key == "comchannelsize")
                {
                    _comChannelSize = Convert.ToInt32(setting.Value);
                }
            }
        }

        private static bool IsMessageForProcess(Message msg)
        {
            // WParam carries the target process ID; messages for other processes are left for
            // normal dispatch.
            int pid = msg.WParam.ToInt32();
            if (Process.GetCurrentProcess().Id == pid)
            {
                /* message is for this process */
                return true;
            }
            
            return false;
        }

        private Process GetProcess(int processId)
        {
            // Returns null instead of throwing when no process has that ID.
            Process process = null;
            try
            {
                process = Process.GetProcessById(processId);
            }
            catch (Exception)
            { /* do nothing */ }

            return process;
        }

        private void RegisterApps()
        {
            /* main app */
            State.Apps.RegisterApp<DemoAppCTIS>("IxveNoServerCTIS");

            /* tool apps */
            State.Apps.RegisterApp<DemoAppGeneric>("CTIS_4_Channel", Properties.Resources.App_CTIS_4_Channel);
            State.Apps.RegisterApp<DemoAppGeneric>("CTIS_6_Channel", Properties.Resources.App_CTIS_6_Channel);
            State.Apps.RegisterApp<DemoAppGeneric>("CTIS_8_Channel", Properties.Resources.App_CTIS_8_Channel);
            State.Apps.RegisterApp<DemoAppGeneric>("CTIS_6_Channel_Unknown", Properties.Resources.App_CTIS_6_Channel_Unknown);
            State.Apps.RegisterApp<DemoAppGeneric>("CTIS_6_Channel_Bootloader", Properties.Resources.App_CTIS_6_Channel_Bootloader);
            State.Apps.RegisterApp<DemoAppGeneric>("CTIS_AG_4_Channel", Properties.Resources.App_CTIS_AG_4_Channel);
            State.Apps.RegisterApp<DemoAppGeneric>("BUS_3_Controller", Properties.Resources.App_BUS_3_Controller);
            State.Apps.RegisterApp<DemoAppGeneric>("BUS_2_Controller", Properties.Resources.App_BUS_2_Controller);
            State.Apps.RegisterApp<DemoAppGeneric>("BUS_CTIS", Properties.Resources.App_BUS_CTIS);
            State.Apps.RegisterApp<DemoAppGeneric>("Bootloader", Properties.Resources.App_Bootloader);
        }
    }
}

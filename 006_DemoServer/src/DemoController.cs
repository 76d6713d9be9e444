/*
 * Runs one background thread per controller that repeatedly calls a caller-supplied loop, and
 * attaches J1939 engines taken from incoming links: Send fans packets out to every engine, and
 * each engine's received packets go to a caller-supplied handler. The thread stays parked until
 * NewClient attaches the first engine and parks again when RemoveClient drops the last one. Start
 * must come first, because it creates the engine list and the thread that marks the controller
 * running; Stop ends the thread and detaches all engines. Engines and named state values are
 * shared under one lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using PRIVIVAN.AlbeRix.ComEngine.J1939;
using PRIVIVAN.AlbeRix.ComLinks;
using PRIVIVAN.AlbeRix.Logging;

namespace DemoServer
{
    class DemoController
    {
        /// <summary>
        /// Guards Engines, StateVars and the running checks; Engine_PacketReceived also takes it,
        /// so the packet handler never runs at the same time as Send, NewClient, RemoveClient or
        /// Stop.
        /// </summary>
        private object _syncLock = new object();
        /// <summary>
        /// Starts unsignaled, so the new thread blocks at its first wait until NewClient adds an
        /// engine; Set lets the loop run freely, and Reset parks it at the next iteration.
        /// </summary>
        private ManualResetEvent _controllerThreadPauseEvent = new ManualResetEvent(false);
        /// <summary>
        /// One-shot startup handshake: the thread sets it right after marking ControllerRunning,
        /// and Start waits on it.
        /// </summary>
        private AutoResetEvent _controllerRunningEvent = new AutoResetEvent(false);

        public string Name { get; private set; }
        public byte SourceAddress { get; private set; }
        
        private List<J1939Engine> Engines { get; set; }
        private Thread ControllerThread { get; set; }
        private Action<DemoController> ControllerLoop { get; set; }
        private Action<DemoController, J1939Packet> PacketHandler { get; set; }
        private Dictionary<string, object> StateVars { get; set; }
        private bool ControllerRunning { get; set; }
        public bool CommsEnabled { get; set; }

        public DemoController(string name, byte sourceAddress)
        {
            Name = name;
            SourceAddress = sourceAddress;
            CommsEnabled = true;
            StateVars = new Dictionary<string, object>();
        }

        /// <summary>
        /// Waits at most 1.5 s for the handshake and does not report a timeout.
        /// </summary>
        public void Start(Action<DemoController> controllerLoop, Action<DemoController, J1939Packet> packetHandler)
        {
            /* initialize containers */
            Engines = new List<J1939Engine>();
            
            /* create controller thread */
            PacketHandler = packetHandler;
            ControllerLoop = controllerLoop;
            ControllerThread = new Thread(ControllerThreadStart);
            // e.g. name "ECU" with source address 0x17 gives "DemoApp_Controller_ECU@17".
            ControllerThread.Name = $"DemoApp_Controller_" + this.Name + "@" + this.SourceAddress.ToString("X2");
            ControllerThread.Start();
            
            /* make sure the thread has started */
            _controllerRunningEvent.WaitOne(1500);
        }

        /// <summary>
        /// Unpausing first lets a thread parked in WaitOne see ControllerRunning go false; without
        /// it Join would always time out after 1.2 s. If the thread still hasn't finished, Abort is
        /// attempted and any exception from it is ignored.
        /// </summary>
        public void Stop()
        {
            lock (_syncLock)
            {
                /* make sure controller thread is not paused */
                UnpauseController();

                /* stop controller thread */
                ControllerRunning = false;
                try
                {
                    if (!ControllerThread.Join(1200))
                    {
                        ControllerThread.Abort();
                    }
                }
                catch (Exception)
                { /* do nothing */ }

                /* shut each engine down */
                foreach (J1939Engine e in Engines)
                {
                    ShutdownEngine(e);
                }

                /* clear the engine list */
                Engines.Clear();
            }
        }

        /// <summary>
        /// A failing engine is skipped so the rest still receive the packet. Throws while the
        /// thread isn't running.
        /// </summary>
        public void Send(J1939Packet packet, int? destination = null)
        {
            lock (_syncLock)
            {
                if (ControllerRunning == false)
                    throw new Exception("");

                foreach (J1939Engine engine in this.Engines)
                {
                    try
                    {
                        engine.Send(packet, destination);
                    }
                    catch (Exception)
                    { /* do nothing */ }
                }
            }
        }

        /// <summary>
        /// Gives the link's J1939 engine this controller's source address and routes its received
        /// packets to PacketHandler.
        /// </summary>
        public void NewClient(IComLink link)
        {
            lock (_syncLock)
            {
                if (ControllerRunning == false)
                    throw new Exception("");

                J1939Engine engine = link.GetProtocolEngine<J1939Engine>();
                engine.SourceAddress = this.SourceAddress;
                engine.PacketReceived += Engine_PacketReceived;
                this.Engines.Add(engine);

                /* if this is the first client, unpause the controller thread */
                if (this.Engines.Count == 1)
                {
                    UnpauseController();
                }
            }
        }

        /// <summary>
        /// Matches engines by link reference; removal waits for a second pass because a List can't
        /// be modified while it is enumerated.
        /// </summary>
        public void RemoveClient(IComLink link)
        {
            lock (_syncLock)
            {
                List<J1939Engine> removeList = new List<J1939Engine>();
                foreach (J1939Engine engine in this.Engines)
                {
                    if (engine.Link == link)
                    {
                        removeList.Add(engine);
                        ShutdownEngine(engine);
                    }
                }

                foreach (J1939Engine engine in removeList)
                {
                    Engines.Remove(engine);
                }

                /* if no engines remain, pause the controller thread */
                if (Engines.Count == 0)
                {
                    // The thread finishes its current iteration, then blocks until a new client
                    // arrives.
                    PauseController();
                }
            }
        }

        public void SetStateVar(string name, object value)
        {
            lock(_syncLock)
            {
                if (!StateVars.ContainsKey(name))
                    StateVars.Add(name, value);
                else
                    StateVars[name] = value;
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown name and InvalidCastException if the stored
        /// value isn't exactly T, e.g. a boxed int read as long.
        /// </summary>
        public T GetStateVar<T>(string name)
        {
            lock (_syncLock)
            {
                return (T)StateVars[name];
            }
        }

        /*---------------------------------------------------------------------
         * Non-Public Methods
         *-------------------------------------------------------------------*/
        private void ControllerThreadStart(object obj)
        {
            ControllerRunning = true;
            _controllerRunningEvent.Set();
            // ControllerLoop is called again as soon as it returns, so any pacing is up to the
            // loop itself; while CommsEnabled is false the thread idles in 1 s sleeps. Exceptions
            // are logged and the loop keeps going.
            while (ControllerRunning)
            {
                /* block while we are paused */
                _controllerThreadPauseEvent.WaitOne();

                /* call controller loop */
                try
                {
                    if (CommsEnabled)
                    {
                        ControllerLoop(this);
                    }
                    else
                    {
                        Thread.Sleep(1000);
                    }
                }
                catch (Exception e)
                {
                    Log.AppLog.ErrorException("Error running controller thread.", e);
                }
            }
        }

        /// <summary>
        /// Only unsubscribes from received packets.
        /// </summary>
        private void ShutdownEngine(J1939Engine engine)
        {
            engine.PacketReceived -= Engine_PacketReceived;
        }

        /// <summary>
        /// Handler exceptions are swallowed; packets arriving while CommsEnabled is false are
        /// dropped.
        /// </summary>
        private void Engine_PacketReceived(object sender, J1939PacketReceivedEventArgs e)
        {
            lock (_syncLock)
            {
                try
                {
                    if (CommsEnabled)
                    {
                        PacketHandler?.Invoke(this, e.Packet);
                    }
                }
                catch (Exception)
                { /* do nothing */ }
            }
        }

        private void PauseController()
        {
            _controllerThreadPauseEvent.Reset();
        }

        private void UnpauseController()
        {
            _controllerThreadPauseEvent.Set();
        }
    }
}

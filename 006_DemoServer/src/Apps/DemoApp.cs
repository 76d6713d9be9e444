/*
 * Base for a demo application that tracks its attached network clients, the controllers it runs
 * (keyed by an integer) and the communication links it opens. AddClient and RemoveClient update
 * the client list and then call the OnNewClient/OnRemoveClient hooks, which subclasses override to
 * build or tear down links. Send broadcasts raw bytes to every attached client. Shutdown stops
 * controllers, disconnects links and forgets clients.
 */
using System;
using System.Collections.Generic;
using PRIVIVAN.AlbeRix.ComLinks;
using PRIVIVAN.AlbeRix.Net;
using DemoServer.Data;
using PRIVIVAN.AlbeRix.ComEngine.J1939;

namespace DemoServer.Apps
{
    abstract class DemoApp
    {
        #region private static members
        /// <summary>
        /// Shared by all instances: the first app built gets Id 1, the next gets 2, and so on.
        /// </summary>
        private static int _nextId = 1;
        #endregion

        #region private members
        private List<NetworkClient> _clients;
        protected DemoData _demoData;
        #endregion
        #region properites
        public string AppName
        {
            get;
            private set;
        }

        public int Id
        {
            get;
            private set;
        }

        public int ClientCount
        {
            get
            {
                return _clients.Count;
            }
        }

        /// <summary>
        /// The subclass chooses the key; DemoAppCTIS uses each controller's source address.
        /// </summary>
        public Dictionary<int, DemoController> Controllers
        {
            get;
            private set;
        }

        public List<IComLink> Links
        {
            get;
            private set;
        }

        public abstract String Name
        {
            get;
        }
        #endregion properties
        #region public methods
        public DemoApp(String appName, DemoData demoData)
        {
            AppName = appName;
            Id = _nextId++;
            Links = new List<IComLink>();
            Controllers = new Dictionary<int, DemoController>();
            _clients = new List<NetworkClient>();
            _demoData = demoData;
        }

        /// <summary>
        /// Controllers are stopped before links are disconnected. An exception from one Stop or
        /// Disconnect is swallowed so the rest are still shut down. Clients are dropped without
        /// calling OnRemoveClient.
        /// </summary>
        public virtual void Shutdown()
        {
            foreach (var controller in Controllers.Values)
            {
                try
                {
                    controller.Stop();
                }
                catch (Exception)
                {
                }
            }
            Controllers.Clear();

            foreach (var link in Links)
            {
                try
                {
                    link.Disconnect();
                }
                catch (Exception)
                {
                }
            }
            Links.Clear();
            _clients.Clear();
        }
        /// <summary>
        /// There is no duplicate check: a client added twice is held twice and receives each
        /// broadcast twice, and each RemoveClient takes out one copy and calls the hook again.
        /// </summary>
        public void AddClient(NetworkClient client)
        {
            _clients.Add(client);
            OnNewClient(client);
        }

        public void RemoveClient(NetworkClient client)
        {
            if (_clients.Contains(client))
            {
                _clients.Remove(client);
                OnRemoveClient(client);
            }
        }

        /// <summary>
        /// The same array goes to every client, in attach order.
        /// </summary>
        public void Send(byte[] data)
        {
            foreach (var client in _clients)
            {
                client.Send(data);
            }
        }
        #endregion

        #region protected virtual methods
        protected virtual void OnNewClient(NetworkClient client)
        {
        }

        protected virtual void OnRemoveClient(NetworkClient client)
        {
        }
        #endregion
    }
}

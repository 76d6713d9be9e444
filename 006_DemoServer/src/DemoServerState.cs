/*
 * Holds the server's shared registries: simulation clients keyed by process ID, network clients
 * keyed by client ID, and demo apps, registered by name with a type and optional data and loaded
 * as instances keyed by app Id. DemoServerApp drives them from window messages, network events and
 * shutdown. None of these classes lock; DemoServerApp's _stateLock covers only its disconnect and
 * shutdown paths. Single-item calls throw on duplicate or missing entries, while DeleteAll and
 * DisconnectAll ignore per-item failures.
 */
using System;
using System.Collections.Generic;

using PRIVIVAN.AlbeRix.Logging;
using PRIVIVAN.AlbeRix.Net;
using PRIVIVAN.AlbeRix.Simulation;

using DemoServer.Apps;

namespace DemoServer
{
    class DemoServerState
    {
        public SimClientState SimClients { get; private set; }
        public NetClientState NetClients { get; private set; }
        public AppState Apps { get; private set; }

        public DemoServerState()
        {
            SimClients = new SimClientState();
            NetClients = new NetClientState();
            Apps = new AppState();
        }

        public class SimClientState
        {
            private Dictionary<int, SimClient> _simClients;

            public SimClientState()
            {
                _simClients = new Dictionary<int, SimClient>();
            }

            /// <summary>
            /// Throws if the PID already has a client; NewSimClient checks with Get first.
            /// </summary>
            public SimClient Create(int processId, int comChannelSize)
            {
                SimClient simClient = Get(processId);
                if (simClient == null)
                {
                    simClient = SimClient.Create(processId, comChannelSize);
                    _simClients.Add(processId, simClient);
                }
                else
                {
                    throw new Exception($"A SimClient has already been added for process with ID = {processId}");
                }

                return simClient;
            }

            /// <summary>
            /// Throws when no client exists. Close runs before removal, so a Close failure leaves
            /// the entry in place.
            /// </summary>
            public void Delete(int processId)
            {
                SimClient simClient = Get(processId);
                if (simClient != null)
                {
                    simClient.Close();
                    _simClients.Remove(processId);
                }
                else
                {
                    throw new Exception($"No SimClient exists for process with ID = {processId}");
                }
            }

            /// <summary>
            /// One failing Close doesn't stop the others; the map is cleared regardless.
            /// </summary>
            public void DeleteAll()
            {
                foreach (SimClient simClient in _simClients.Values)
                {
                    try
                    {
                        simClient.Close();
                    }
                    catch (Exception)
                    {
                        /* do nothing */
                    }
                }

                _simClients.Clear();
            }

            /// <summary>
            /// Returns null for an unknown PID rather than throwing.
            /// </summary>
            public SimClient Get(int processId)
            {
                if (_simClients.ContainsKey(processId))
                    return _simClients[processId];
                else
                    return null;
            }
        }

        public class AppState
        {
            /// <summary>
            /// Loaded instances keyed by each app's Id; _appMap holds registrations keyed by name,
            /// each with a type and optional data text.
            /// </summary>
            private Dictionary<int, DemoApp> _apps;
            private Dictionary<string, AppInfo> _appMap;

            public AppState()
            {
                _apps = new Dictionary<int, DemoApp>();
                _appMap = new Dictionary<string, AppInfo>();
            }

            public void RegisterApp<T>(string appName, string xmlData = null)
                where T : DemoApp
            {
                _appMap.Add(appName, new AppInfo() { AppType = typeof(T), AppData = xmlData });
                Log.AppLog.Info($"Registered demo app '{appName}'.");
            }

            /// <summary>
            /// Returns the first app with a matching Name in dictionary order, or null;
            /// GetAppByAppName does the same over AppName.
            /// </summary>
            public DemoApp GetApp(string name)
            {
                DemoApp app = null;
                foreach (DemoApp a in _apps.Values)
                {
                    if (a.Name == name)
                    {
                        app = a;
                        break;
                    }
                }

                return app;
            }

            public DemoApp GetAppByAppName(string name)
            {
                DemoApp app = null;
                foreach (DemoApp a in _apps.Values)
                {
                    if (a.AppName == name)
                    {
                        app = a;
                        break;
                    }
                }

                return app;
            }

            /// <summary>
            /// Unregistered names return null, and data is parsed only when its text is non-empty.
            /// Activator needs a constructor taking (string, DemoData) or it throws
            /// MissingMethodException. Every call adds a new instance, so one name can be loaded
            /// many times.
            /// </summary>
            public DemoApp LoadApp(string appName)
            {
                DemoApp app = null;
                if (_appMap.ContainsKey(appName))
                {
                    AppInfo appInfo = _appMap[appName];
                    Data.DemoData data = (string.IsNullOrEmpty(appInfo.AppData) ? null : Data.DemoData.Load(appInfo.AppData, appName));
                    app = Activator.CreateInstance(appInfo.AppType, new object[] { appName, data }) as DemoApp;
                    if (app != null)
                    {
                        _apps.Add(app.Id, app);
                    }
                }

                return app;
            }

            /// <summary>
            /// Removes before Shutdown so the app leaves the map even if shutdown fails; only the
            /// first app with that Name is unloaded.
            /// </summary>
            public void UnloadApp(string appName)
            {
                DemoApp app = GetApp(appName);
                if (app != null)
                {
                    _apps.Remove(app.Id);
                    try
                    {
                        app.Shutdown();
                    }
                    catch (Exception)
                    { /* do nothing */ }
                }
            }

            /// <summary>
            /// Unlike UnloadApp, Shutdown exceptions aren't caught here; one propagates before
            /// Clear runs.
            /// </summary>
            public void UnloadAllApps()
            {
                foreach (DemoApp a in _apps.Values)
                {
                    a.Shutdown();
                }

                _apps.Clear();
            }

            /// <summary>
            /// Every app first drops the client; then apps with no clients, including ones loaded
            /// without any, are shut down. IDs are collected because a Dictionary can't be modified
            /// while enumerated. Example: A has c1 and c2, B has c1; when c1 disconnects, A keeps
            /// c2 and B is shut down and removed.
            /// </summary>
            public void NetClientDisconnected(NetworkClient client)
            {
                List<int> appsToRemove = new List<int>();
                foreach (DemoApp a in _apps.Values)
                {
                    a.RemoveClient(client);
                }

                foreach (DemoApp a in _apps.Values)
                {
                    if (a.ClientCount == 0)
                    {
                        appsToRemove.Add(a.Id);
                        try
                        {
                            a.Shutdown();
                        }
                        catch (Exception)
                        { /* do nothing */ }
                    }
                }

                foreach (int id in appsToRemove)
                {
                    _apps.Remove(id);
                }
            }

            private class AppInfo
            {
                public Type AppType { get; set; }
                public string AppData { get; set; }
            }
        }
        public class NetClientState
        {
            private Dictionary<int, NetworkClient> _netClients;

            public NetClientState()
            {
                _netClients = new Dictionary<int, NetworkClient>();
            }

            /// <summary>
            /// Throws ArgumentException for an ID already present.
            /// </summary>
            public void Add(NetworkClient client)
            {
                _netClients.Add(client.Id, client);
            }

            public NetworkClient Get(int clientId)
            {
                NetworkClient client = null;
                if (_netClients.ContainsKey(clientId))
                {
                    client = _netClients[clientId];
                }

                return client;
            }

            /// <summary>
            /// Unknown IDs are ignored; the entry is removed before Disconnect, so it leaves the
            /// map even if Disconnect throws.
            /// </summary>
            public void Disconnect(int clientId)
            {
                NetworkClient client = Get(clientId);
                if (client != null)
                {
                    _netClients.Remove(clientId);
                    client.Disconnect();
                }
            }

            /// <summary>
            /// Disconnect failures are ignored and the map is always cleared.
            /// </summary>
            public void DisconnectAll()
            {
                foreach (NetworkClient client in _netClients.Values)
                {
                    try
                    {
                        client.Disconnect();
                    }
                    catch (Exception)
                    {
                        /* do nothing */
                    }
                }

                _netClients.Clear();
            }
        }
    }
}

/*
 * Keeps simulation server configs by name and, for those launched, the running program together
 * with its com channel. LaunchServer starts the program with this process's id and the channel
 * size as arguments, creates the channel for the new process id, and keeps sending the channel
 * init until the server answers with its network address and port, which are stored in the config.
 * All lookups and changes hold one static lock. SendMessage holds it only while it looks the
 * server up. A failed launch is cleaned up and leaves nothing registered as running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using PRIVIVAN.AlbeRix.Base;
using PRIVIVAN.AlbeRix.Logging;
using PRIVIVAN.AlbeRix.Simulation.Network;

namespace PRIVIVAN.AlbeRix.Simulation
{
    /// <summary>
    /// The simulation servers this process knows by name. LaunchServer starts a server's program,
    /// which ends with this process, and opens the com channel to it; SendMessage talks to it over
    /// that channel; StopServer closes the channel and ends the program.
    /// </summary>
    public static class SimServer
    {
        /// <summary>
        /// Used when a config's ComChannelSize is zero or negative: a size of 0 launches with 5000.
        /// </summary>
        private const int DEFAULT_COMCHANNEL_SIZE = 5000;
        /// <summary>
        /// Total time WaitForInit waits for the answer; STOP_TIMEOUT_MS is how long Stop waits
        /// after Kill.
        /// </summary>
        private const int LAUNCH_TIMEOUT_MS = 30000;
        private const int STOP_TIMEOUT_MS = 2000;

        private static readonly object _syncLock = new object();
        private static readonly Dictionary<string, ServerConfig> _servers = new Dictionary<string, ServerConfig>();
        private static readonly Dictionary<string, RunningServer> _running = new Dictionary<string, RunningServer>();

        public static void AddServer(string name, ServerConfig config)
        {
            lock (_syncLock)
            {
                _servers[name] = config;
            }
        }

        public static ServerConfig GetServerConfig(string name)
        {
            lock (_syncLock)
            {
                ServerConfig config;
                return _servers.TryGetValue(name, out config) ? config : null;
            }
        }

        public static List<ServerConfig> GetAllServerConfigs()
        {
            lock (_syncLock)
            {
                return _servers.Values.ToList();
            }
        }

        public static void LaunchServer(string name)
        {
            lock (_syncLock)
            {
                // A name that is already running is left as it is, even if its config has changed
                // since.
                if (_running.ContainsKey(name))
                {
                    return;
                }

                // GetServerConfig takes the same lock again, which a C# lock allows on the owning
                // thread; a config that is not a network one fails like a missing one.
                var config = GetServerConfig(name) as ServerConfigNetwork;
                if (config == null)
                {
                    throw new AlbeRixException($"No network SimServer named '{name}'.");
                }

                int channelSize = config.ComChannelSize > 0 ? config.ComChannelSize : DEFAULT_COMCHANNEL_SIZE;
                // A relative path is resolved against the application's base directory, and the
                // program runs in its own folder.
                string path = Path.IsPathRooted(config.ServerPath)
                    ? config.ServerPath
                    : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, config.ServerPath);
                var startInfo = new ProcessStartInfo(path, $"autoshutdown=true parentpid={Process.GetCurrentProcess().Id} comchannelsize={channelSize}")
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(path)
                };

                Log.AppLog.Info($"Launching SimServer '{name}': {path}");
                var server = new RunningServer { Process = Process.Start(startInfo), Channel = new SimServerComChannel() };
                try
                {
                    config.ProcessId = server.Process.Id;
                    // The channel is keyed by the new process's id, so it can only be created
                    // after the process has started.
                    server.Channel.Create(server.Process.Id, channelSize);

                    // The server opens the channel when it gets the init signal and answers through it.
                    var initMessage = WaitForInit(server);
                    // A malformed address or a non-numeric port throws here and goes through the
                    // same cleanup as a timeout.
                    config.ServerAddress = IPAddress.Parse(initMessage.NetworkAddress);
                    config.ServerPort = Convert.ToInt32(initMessage.NetworkPort);
                }
                catch (Exception)
                {
                    // The channel is closed and the process ended before the error is rethrown;
                    // the name is not registered, so a later LaunchServer tries again.
                    Stop(server);
                    throw;
                }

                _running.Add(name, server);
            }
        }

        public static void StopServer(string name)
        {
            lock (_syncLock)
            {
                RunningServer server;
                if (_running.TryGetValue(name, out server))
                {
                    // Removed before stopping so the name is free even if stopping fails; an
                    // unknown name is ignored.
                    _running.Remove(name);
                    Stop(server);
                }
            }
        }

        public static void SendMessage(string name, SimServerMessage msg)
        {
            RunningServer server;
            lock (_syncLock)
            {
                if (!_running.TryGetValue(name, out server))
                {
                    throw new AlbeRixException($"SimServer '{name}' is not running.");
                }
            }
            // Sent outside the lock, so a slow send does not hold up launching or stopping other
            // servers.
            server.Channel.SendMessage(msg);
        }

        /// <summary>
        /// Each pass sends the init again and reads once, and any answer of another type is
        /// ignored. If every read waits its full second, there are about 30 tries before the
        /// timeout.
        /// </summary>
        private static SimServerNetworkInitMessage WaitForInit(RunningServer server)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < LAUNCH_TIMEOUT_MS)
            {
                // A program that ends early fails at once with its exit code instead of waiting
                // out the timeout.
                if (server.Process.HasExited)
                {
                    throw new AlbeRixException($"SimServer process ended with code {server.Process.ExitCode} before it answered.");
                }

                server.Channel.SendChannelInit();
                // ReadMessage waits up to a second for the answer.
                var initMessage = server.Channel.ReadMessage() as SimServerNetworkInitMessage;
                if (initMessage != null)
                {
                    return initMessage;
                }
            }

            throw new AlbeRixException("SimServer did not answer the channel init.");
        }

        /// <summary>
        /// Each step has its own try, so a channel that fails to close still lets the process be
        /// ended; errors are only logged, so a rethrow in LaunchServer keeps its original
        /// exception.
        /// </summary>
        private static void Stop(RunningServer server)
        {
            try
            {
                server.Channel.Close();
            }
            catch (Exception e)
            {
                Log.AppLog.ErrorException("Failed to close the SimServer channel.", e);
            }

            try
            {
                if (!server.Process.HasExited)
                {
                    server.Process.Kill();
                    // The wait lasts at most two seconds, and Dispose runs whether or not the
                    // process has exited by then.
                    server.Process.WaitForExit(STOP_TIMEOUT_MS);
                }
                server.Process.Dispose();
            }
            catch (Exception e)
            {
                Log.AppLog.ErrorException("Failed to end the SimServer process.", e);
            }
        }

        private class RunningServer
        {
            public Process Process { get; set; }
            public SimServerComChannel Channel { get; set; }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using PRIVIVAN.AlbeRix.Platform;
using PRIVIVAN.AlbeRix.Platform.Windows;
using Xunit;

namespace Tests
{
    // Run under Xvfb (xvfb-run -a dotnet test): the probe opens a WinForms message loop.
    public class PlatformTests
    {
        [Theory]
        [InlineData("form")]
        [InlineData("noform")]
        public void AppStartsThroughWinFormsStartupAndItsFilterGetsAMessageFromThisProcess(string mode)
        {
            using (var probe = new Probe(mode))
            {
                if (mode == "form") probe.WaitFor("WINDOW INITIALIZED ProbeWindow");
                probe.WaitFor("READY PlatformWindows context=True");
                probe.WaitFor("INITIALIZED");
                if (mode == "form") probe.WaitFor("WINDOW LOADED ProbeWindow");

                Assert.Equal($"PING 4242 {Process.GetCurrentProcess().Id} uithread=True", probe.Ping(4242));
                // The probe then shuts down from a worker thread, as the DemoServer does when its parent ends.
                probe.WaitFor("ENDED windows=0");
                Assert.Equal(0, probe.WaitForExit());
            }
        }

        [Fact]
        public void SimServerLaunchesItsProgramTakesItsAddressAndSendsItMessages()
        {
            // The probe as client launches itself as the SimServer, which answers as the DemoServer does.
            // A temp folder of their own keeps other programs' SimServers on this machine from answering.
            using (var probe = new Probe("client", privateTempFolder: true))
            using (var peer = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0)))
            {
                // This process as one more messenger peer of the two: it hears what they send each other.
                probe.AddPeer(Process.GetCurrentProcess().Id, ((System.Net.IPEndPoint)peer.Client.LocalEndPoint).Port);
                Assert.Equal("LAUNCHED 127.0.0.1 6006", probe.WaitFor("LAUNCHED", "FAILED"));
                Assert.Equal("LOADAPP CTIS_6_Channel 5", probe.WaitFor("LOADAPP"));
                Assert.Equal("STOPPED exited=True", probe.WaitFor("STOPPED"));
                probe.WaitFor("ENDED");
                Assert.Equal(0, probe.WaitForExit());

                // The server signals its answer to the launcher (NativeData1), as sent from itself (NativeData2).
                var signal = (int)new PlatformWindows().GetMessenger().RegisterMessage("PRIVIVAN.AlbeRix.SimServer.SimServerMsg").NativeId;
                var from = new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0);
                peer.Client.ReceiveTimeout = 5000;
                byte[] datagram;
                do datagram = peer.Receive(ref from);
                while (BitConverter.ToInt32(datagram, 0) != signal || BitConverter.ToInt64(datagram, 12) == probe.Id);
                Assert.Equal(probe.Id, BitConverter.ToInt64(datagram, 4));
            }
        }

        [Fact]
        public void RegisteredMessageIdsDependOnlyOnTheName()
        {
            var first = new PlatformWindows().GetMessenger();
            var second = new PlatformWindows().GetMessenger();
            var msg = first.RegisterMessage("PRIVIVAN.AlbeRix.SimServer.SimServerMsg");

            Assert.True(second.IsMessage(msg.NativeId, second.RegisterMessage("PRIVIVAN.AlbeRix.SimServer.SimServerMsg")));
            Assert.False(second.IsMessage(msg.NativeId, second.RegisterMessage("PRIVIVAN.AlbeRix.SimServer.SimServerInitMsg")));
        }

        // PlatformProbe.exe (tests/PlatformProbe) in a process of its own, its output read line by line.
        internal sealed class Probe : IDisposable
        {
            private const int TimeoutMs = 20000;
            private readonly Process _process;
            private readonly List<string> _lines = new List<string>();

            private readonly string _tempFolder;

            public Probe(string mode, bool privateTempFolder = false)
            {
                var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PlatformProbe.exe");
                var startInfo = new ProcessStartInfo(exe, mode)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                };
                if (privateTempFolder)
                {
                    // Messenger peers and IPC maps live in the temp folder (TMPDIR under Mono).
                    _tempFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "PlatformTests-" + Guid.NewGuid())).FullName;
                    startInfo.EnvironmentVariables["TMPDIR"] = _tempFolder;
                }
                _process = Process.Start(startInfo);
                _process.OutputDataReceived += (s, e) =>
                {
                    lock (_lines)
                    {
                        if (e.Data != null) _lines.Add(e.Data);
                        Monitor.PulseAll(_lines);
                    }
                };
                _process.BeginOutputReadLine();
            }

            public string WaitFor(string prefix, string failPrefix = null, int timeoutMs = TimeoutMs)
            {
                var watch = Stopwatch.StartNew();
                lock (_lines)
                {
                    while (true)
                    {
                        var line = _lines.Find(l => l.StartsWith(prefix) || (failPrefix != null && l.StartsWith(failPrefix)));
                        if (line != null) return line;
                        var left = timeoutMs - (int)watch.ElapsedMilliseconds;
                        if (left <= 0) throw new TimeoutException($"No '{prefix}' from the probe; it wrote: {string.Join(" | ", _lines)}");
                        Monitor.Wait(_lines, left);
                    }
                }
            }

            // Sends the probe's registered message until its filter reports it.
            public string Ping(int data)
            {
                var messenger = new PlatformWindows().GetMessenger();
                var ping = messenger.RegisterMessage("PlatformProbe.Ping");
                var info = new PlatformMessageInfo { NativeData1 = new IntPtr(data), NativeData2 = new IntPtr(Process.GetCurrentProcess().Id) };
                for (var i = 0; ; i++)
                {
                    messenger.SendMessage(ping, info);
                    try
                    {
                        return WaitFor("PING", null, 500);
                    }
                    catch (TimeoutException) when (i < 20)
                    {
                    }
                }
            }

            public int Id => _process.Id;

            // Files a messenger peer in the probe's private temp folder, as each process files itself.
            public void AddPeer(int processId, int port)
            {
                var folder = Directory.CreateDirectory(Path.Combine(_tempFolder, "PRIVIVAN.AlbeRix.Messenger")).FullName;
                File.WriteAllText(Path.Combine(folder, processId.ToString()), port.ToString());
            }

            public int WaitForExit()
            {
                Assert.True(_process.WaitForExit(TimeoutMs), "The probe did not end.");
                return _process.ExitCode;
            }

            public void Dispose()
            {
                if (!_process.HasExited)
                {
                    _process.Kill();
                    _process.WaitForExit(TimeoutMs);
                }
                _process.Dispose();
                if (_tempFolder != null) Directory.Delete(_tempFolder, true);
            }
        }
    }
}

/*
 * Passes small notifications between processes on this machine and hands received ones to the UI
 * thread's message filters. The constructor binds two loopback UDP sockets, records the receiving
 * port in a file named after the process id, and starts a background thread that loops in Receive
 * until Close disposes the socket at process exit. SendMessage packs the id and two data words
 * into a fixed 20-byte datagram and sends it to each live peer listed in the folder, removing the
 * files of processes that have ended. RegisterMessage derives an id from the name by hashing
 * alone, so processes never have to agree on ids in advance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.Logging;

namespace PRIVIVAN.AlbeRix.Platform.Windows
{
    /// <summary>
    /// Registered window messages between the processes of this machine. A name gives the same id in
    /// every process. Each process listens on a loopback UDP port it files under its process id in a
    /// shared folder; a message goes to every other process filed there and reaches that process's
    /// message filters on its UI thread, as a Message with Msg = id, WParam = NativeData1 and
    /// LParam = NativeData2.
    /// </summary>
    internal class PlatformMessengerWindows : IPlatformMessenger
    {
        /// <summary>
        /// Ids run from 0xC000 to 0xC000 + 0x4000 - 1 = 0xFFFF, the range Windows uses for
        /// registered window messages.
        /// </summary>
        private const int MESSAGE_ID_FIRST = 0xC000;
        private const int MESSAGE_ID_COUNT = 0x4000;
        /// <summary>
        /// A datagram is a 4-byte id followed by two 8-byte data words; Receive drops datagrams of
        /// any other length.
        /// </summary>
        private const int DATAGRAM_SIZE = 20;

        /// <summary>
        /// One folder under the user's temp path, shared by every process that uses this messenger.
        /// </summary>
        private static readonly string PeerFolder = Path.Combine(Path.GetTempPath(), "PRIVIVAN.AlbeRix.Messenger");

        private readonly int _processId;
        private readonly UdpClient _receiver;
        private readonly UdpClient _sender;
        private readonly string _peerFile;

        public PlatformMessengerWindows()
        {
            _processId = Process.GetCurrentProcess().Id;
            // Port 0 lets the system pick a free loopback port for each socket; only the
            // receiver's port is published.
            _sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            _receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

            Directory.CreateDirectory(PeerFolder);
            _peerFile = Path.Combine(PeerFolder, _processId.ToString());
            // The port is written under a temporary name and then moved into place, so a sender
            // reading the folder never finds a half-written port number.
            var tempFile = _peerFile + ".tmp";
            File.WriteAllText(tempFile, ((IPEndPoint)_receiver.Client.LocalEndPoint).Port.ToString());
            // A file left under this id by an ended process is removed first, because File.Move
            // throws when the target already exists.
            if (File.Exists(_peerFile))
            {
                File.Delete(_peerFile);
            }
            File.Move(tempFile, _peerFile);
            // Removing the file at exit stops others from sending to a closed port, and disposing
            // the receiver ends the Receive loop.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Close();

            // Background, so the listening thread never keeps the process alive.
            var thread = new Thread(Receive) { IsBackground = true, Name = "PlatformMessenger" };
            thread.Start();
        }

        public PlatformMessage RegisterMessage(string msgId)
        {
            // FNV-1a over the name's UTF-8 bytes, folded into the range of registered window messages.
            uint hash = 2166136261;
            foreach (var b in Encoding.UTF8.GetBytes(msgId))
            {
                hash = (hash ^ b) * 16777619;
            }
            // Example: a hash of 0x12345 gives 0x12345 % 0x4000 = 0x2345, so the id is 0xE345. Two
            // names can map to the same id.
            return new PlatformMessage(msgId, (int)(MESSAGE_ID_FIRST + hash % MESSAGE_ID_COUNT));
        }

        public void SendMessage(PlatformMessage msg, PlatformMessageInfo msgInfo)
        {
            var datagram = new byte[DATAGRAM_SIZE];
            // BitConverter uses the machine's byte order, and sender and receiver run on the same
            // machine.
            Array.Copy(BitConverter.GetBytes((int)msg.NativeId), 0, datagram, 0, 4);
            // Data words travel as 64 bits whatever the pointer size, so 32-bit and 64-bit
            // processes read the same layout.
            Array.Copy(BitConverter.GetBytes(msgInfo.NativeData1.ToInt64()), 0, datagram, 4, 8);
            Array.Copy(BitConverter.GetBytes(msgInfo.NativeData2.ToInt64()), 0, datagram, 12, 8);

            foreach (var file in Directory.GetFiles(PeerFolder))
            {
                int pid;
                int port;
                // Names that aren't a bare number, such as the ".tmp" files written during
                // startup, are skipped, and so is this process's own file.
                if (!int.TryParse(Path.GetFileName(file), out pid) || pid == _processId)
                {
                    continue;
                }
                // A file whose process has ended is deleted here, so each sender prunes the folder
                // as it goes.
                if (!IsRunning(pid))
                {
                    TryDelete(file);
                    continue;
                }
                // A failure for one peer is logged, and the loop goes on to the rest.
                try
                {
                    if (int.TryParse(File.ReadAllText(file), out port))
                    {
                        _sender.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, port));
                    }
                }
                catch (Exception e)
                {
                    Log.AppLog.ErrorException($"Failed to send a platform message to process {pid}.", e);
                }
            }
        }

        public bool IsMessage(object nativeMsg, PlatformMessage platformMsg)
        {
            if (nativeMsg is System.Windows.Forms.Message)
            {
                return ((System.Windows.Forms.Message)nativeMsg).Msg == (int)platformMsg.NativeId;
            }
            return nativeMsg is int && (int)nativeMsg == (int)platformMsg.NativeId;
        }

        private void Receive()
        {
            var from = new IPEndPoint(IPAddress.Loopback, 0);
            while (true)
            {
                byte[] datagram;
                try
                {
                    // Blocks until a datagram arrives; from is overwritten with the sender's
                    // address.
                    datagram = _receiver.Receive(ref from);
                }
                catch (ObjectDisposedException)
                {
                    // Close has disposed the socket, which is how this thread ends.
                    return;
                }
                catch (SocketException)
                {
                    // A socket error on one datagram doesn't stop the listening.
                    continue;
                }
                if (datagram.Length != DATAGRAM_SIZE)
                {
                    continue;
                }

                var id = BitConverter.ToInt32(datagram, 0);
                var wParam = new IntPtr(BitConverter.ToInt64(datagram, 4));
                var lParam = new IntPtr(BitConverter.ToInt64(datagram, 12));

                // Delivered only where a UI thread runs message filters.
                var context = App.AppContext?.MainWindowContext;
                try
                {
                    // A null context drops the datagram, for example one that arrives while App
                    // has no app context.
                    context?.BeginInvoke(() =>
                    {
                        // The message is addressed to the main window's handle and passed to
                        // FilterMessage, so the registered filters see it without a window
                        // procedure handling it.
                        var message = System.Windows.Forms.Message.Create(App.AppContext.MainWindowHandle, id, wParam, lParam);
                        System.Windows.Forms.Application.FilterMessage(ref message);
                    });
                }
                catch (Exception)
                {
                    /* the UI thread has ended its message loop */
                }
            }
        }

        private void Close()
        {
            // The file goes first, so no sender picks up the port after the sockets close.
            TryDelete(_peerFile);
            _receiver.Close();
            _sender.Close();
        }

        private static bool IsRunning(int pid)
        {
            try
            {
                // GetProcessById throws for an id with no running process; any exception counts as
                // not running.
                Process.GetProcessById(pid);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void TryDelete(string file)
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception)
            {
                /* another process removed it */
            }
        }
    }
}

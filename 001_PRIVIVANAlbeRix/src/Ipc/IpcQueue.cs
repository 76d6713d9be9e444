/*
 * A first-in first-out queue of IByteSerialize items kept in a block of an IIpc, so that every
 * process that opens the block by name shares it. The block holds a MIN_SIZE header (read
 * position, write position, bytes used) followed by a ring of size bytes. Each item is stored as
 * its length, its type name and its serialized bytes, so Dequeue returns an instance of the
 * type that was enqueued. A lock file in the temp folder, named after the queue, keeps the
 * processes from updating the header at the same time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using PRIVIVAN.AlbeRix.Base;
using PRIVIVAN.AlbeRix.Helpers;

namespace PRIVIVAN.AlbeRix.Ipc
{
    public static class IpcQueue
    {
        /// <summary>
        /// The bytes a queue needs besides its ring.
        /// </summary>
        public const int MIN_SIZE = 16;
    }

    public class IpcQueue<T> where T : IByteSerialize
    {
        private const int READ_POS = 0;
        private const int WRITE_POS = 4;
        private const int USED = 8;
        private const int POLL_MS = 2;

        private readonly IIpc _ipc;
        private readonly int _offset;
        private readonly int _size;
        private readonly bool _synchronized;
        private readonly IpcQueueLock _lock;

        public string Name { get; private set; }

        /// <summary>
        /// The queue named name in ipc at offset, with a ring of size bytes. When synchronized is
        /// true every operation holds the queue's lock, which is shared between processes.
        /// </summary>
        public IpcQueue(string name, IIpc ipc, int offset, int size, bool synchronized)
        {
            Name = name;
            _ipc = ipc;
            _offset = offset;
            _size = size;
            _synchronized = synchronized;
            _lock = IpcQueueLock.Get(name);
        }

        /// <summary>
        /// Adds item, waiting up to timeoutMs (AlbeRixTimeout.INFINITE for no limit) for room;
        /// throws TimeoutException when there is none.
        /// </summary>
        public void Enqueue(T item, int timeoutMs)
        {
            var type = item.GetType();
            var typeName = type.FullName + ", " + type.Assembly.GetName().Name;
            var payload = item.ByteSerialize();
            var record = new byte[ByteEncoding.GetByteCount(typeName) + payload.Length];
            int index = ByteEncoding.ToBytes(typeName, record, 0);
            Array.Copy(payload, 0, record, index, payload.Length);

            int needed = 4 + record.Length;
            if (needed > _size)
                throw new ArgumentException("Item is larger than the queue.");

            var length = new byte[4];
            ByteEncoding.ToBytes(record.Length, length, 0);

            var watch = Stopwatch.StartNew();
            while (true)
            {
                if (Enter(Remaining(watch, timeoutMs)))
                {
                    try
                    {
                        int used = ReadInt(USED);
                        if (_size - used >= needed)
                        {
                            int write = ReadInt(WRITE_POS);
                            write = WriteRing(write, length);
                            write = WriteRing(write, record);
                            WriteInt(WRITE_POS, write);
                            WriteInt(USED, used + needed);
                            return;
                        }
                    }
                    finally
                    {
                        Exit();
                    }
                }

                if (Remaining(watch, timeoutMs) == 0)
                    throw new TimeoutException("Timed out waiting for room in queue " + Name + ".");
                Thread.Sleep(POLL_MS);
            }
        }

        /// <summary>
        /// Takes the oldest item, waiting up to timeoutMs for one; default(T) when none came.
        /// </summary>
        public T Dequeue(int timeoutMs)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                byte[] record = null;
                if (Enter(Remaining(watch, timeoutMs)))
                {
                    try
                    {
                        int used = ReadInt(USED);
                        if (used > 0)
                        {
                            int read = ReadInt(READ_POS);
                            int dummy;
                            byte[] length;
                            read = ReadRing(read, 4, out length);
                            int count = ByteEncoding.ToInt(length, 0, out dummy);
                            read = ReadRing(read, count, out record);
                            WriteInt(READ_POS, read);
                            WriteInt(USED, used - 4 - count);
                        }
                    }
                    finally
                    {
                        Exit();
                    }
                }

                if (record != null)
                    return ToItem(record);

                if (Remaining(watch, timeoutMs) == 0)
                    return default(T);
                Thread.Sleep(POLL_MS);
            }
        }

        private static T ToItem(byte[] record)
        {
            int read;
            var typeName = ByteEncoding.ToString(record, 0, out read);
            var type = FindType(typeName);
            if (type == null)
                throw new TypeLoadException("Unknown queue item type: " + typeName);

            var item = (T)Activator.CreateInstance(type);
            var payload = new byte[record.Length - read];
            Array.Copy(record, read, payload, 0, payload.Length);
            item.ByteDeserialize(payload);
            return item;
        }

        private static Type FindType(string typeName)
        {
            var type = Type.GetType(typeName);
            if (type != null)
                return type;

            // Assemblies loaded from outside the probing path.
            var parts = typeName.Split(new[] { ", " }, 2, StringSplitOptions.None);
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == parts[1]);
            return assembly == null ? null : assembly.GetType(parts[0]);
        }

        private static int Remaining(Stopwatch watch, int timeoutMs)
        {
            if (timeoutMs == AlbeRixTimeout.INFINITE)
                return AlbeRixTimeout.INFINITE;
            return (int)Math.Max(0, timeoutMs - watch.ElapsedMilliseconds);
        }

        private bool Enter(int timeoutMs)
        {
            return !_synchronized || _lock.Enter(timeoutMs);
        }

        private void Exit()
        {
            if (_synchronized)
                _lock.Exit();
        }

        private int ReadInt(int field)
        {
            int read;
            return ByteEncoding.ToInt(_ipc.ReadBytes(_offset + field, 4), 0, out read);
        }

        private void WriteInt(int field, int value)
        {
            var bytes = new byte[4];
            ByteEncoding.ToBytes(value, bytes, 0);
            _ipc.Write(_offset + field, bytes);
        }

        private int WriteRing(int position, byte[] data)
        {
            int first = Math.Min(data.Length, _size - position);
            _ipc.Write(_offset + IpcQueue.MIN_SIZE + position, data.Take(first).ToArray());
            if (first < data.Length)
                _ipc.Write(_offset + IpcQueue.MIN_SIZE, data.Skip(first).ToArray());
            return (position + data.Length) % _size;
        }

        private int ReadRing(int position, int count, out byte[] data)
        {
            int first = Math.Min(count, _size - position);
            data = _ipc.ReadBytes(_offset + IpcQueue.MIN_SIZE + position, first);
            if (first < count)
                data = data.Concat(_ipc.ReadBytes(_offset + IpcQueue.MIN_SIZE, count - first)).ToArray();
            return (position + count) % _size;
        }
    }

    /// <summary>
    /// The lock of one queue name: a monitor for the threads of this process and a byte-range
    /// lock on a file in the temp folder for the other processes (a named Mutex is not shared
    /// between processes under Mono).
    /// </summary>
    internal class IpcQueueLock
    {
        private static readonly Dictionary<string, IpcQueueLock> _locks = new Dictionary<string, IpcQueueLock>();

        private readonly object _sync = new object();
        private readonly string _path;
        private FileStream _file;

        private IpcQueueLock(string name)
        {
            _path = Path.Combine(Path.GetTempPath(), name + ".lock");
        }

        public static IpcQueueLock Get(string name)
        {
            lock (_locks)
            {
                IpcQueueLock queueLock;
                if (!_locks.TryGetValue(name, out queueLock))
                {
                    queueLock = new IpcQueueLock(name);
                    _locks.Add(name, queueLock);
                }
                return queueLock;
            }
        }

        public bool Enter(int timeoutMs)
        {
            var watch = Stopwatch.StartNew();
            if (!Monitor.TryEnter(_sync, timeoutMs))
                return false;

            try
            {
                if (_file == null)
                    _file = new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);

                while (true)
                {
                    try
                    {
                        _file.Lock(0, 1);
                        return true;
                    }
                    catch (IOException)
                    {
                        if (timeoutMs != AlbeRixTimeout.INFINITE && watch.ElapsedMilliseconds >= timeoutMs)
                            break;
                        Thread.Sleep(1);
                    }
                }
            }
            catch (Exception)
            {
                Monitor.Exit(_sync);
                throw;
            }

            Monitor.Exit(_sync);
            return false;
        }

        public void Exit()
        {
            try
            {
                _file.Unlock(0, 1);
            }
            finally
            {
                Monitor.Exit(_sync);
            }
        }
    }
}

/*
 * Wraps a named memory-mapped file so several processes can share one block of bytes. CreateNew or
 * Open yields an instance; each read or write then opens a view stream over the block, checks the
 * range against its capacity and copies through a raw pointer at the given offset. Text is stored
 * as a four-byte little-endian length followed by the encoded bytes, so ReadString must start at
 * the offset a string Write used.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
namespace PRIVIVAN.AlbeRix.Ipc
{
    public class MemoryMappedIpc : IIpc, IDisposable
    {
        private MemoryMappedFile _sharedMemory;
        private bool _disposed;
        private MemoryMappedIpc(MemoryMappedFile handle)
        {
            _sharedMemory = handle;
        }
        /// <summary>
        /// This runs only if Dispose was never called, and passes false so the managed mapping,
        /// which may already be finalized, is left alone.
        /// </summary>
        ~MemoryMappedIpc()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        public static MemoryMappedIpc CreateNew(string name, int size)
        {
            // Mono leaves a map file that is created over an old one empty, so the old one goes first.
            File.Delete(MapFilePath(name));
            return new MemoryMappedIpc(MemoryMappedFile.CreateFromFile(MapFilePath(name), FileMode.Create, null, size));
        }
        public static MemoryMappedIpc Open(string name)
        {
            return new MemoryMappedIpc(MemoryMappedFile.CreateFromFile(MapFilePath(name), FileMode.Open));
        }
        // A map backed by a file in the temp folder, since a named map is private to its process
        // under Mono.
        private static string MapFilePath(string name)
        {
            return Path.Combine(Path.GetTempPath(), name);
        }
        public unsafe void Write(int offset, byte[] data)
        {
            byte* buf = (byte*)0;
            using var view = _sharedMemory.CreateViewStream();
            // The range is checked before the pointer is acquired, so a bad offset throws while no
            // pointer is held.
            CheckRange(view, offset, data.Length);
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref buf);
            try
            {
                Marshal.Copy(data, 0, IntPtr.Add(new IntPtr(buf), offset), data.Length);
            }
            finally
            {
                // Releasing in finally keeps acquire and release paired even when the copy throws.
                view.SafeMemoryMappedViewHandle.ReleasePointer();
            }
        }
        public void Write(int offset, string s)
        {
            var bytes = Encoding.Default.GetBytes(s);
            // The length is written low byte first, so a length of 300 (0x12C) becomes 2C 01 00
            // 00.
            var lenBytes = new byte[] {
                (byte)((bytes.Length >> 0) & 0xFF),
                (byte)((bytes.Length >> 8) & 0xFF),
                (byte)((bytes.Length >> 16) & 0xFF),
                (byte)((bytes.Length >> 24) & 0xFF)
            };
            Write(offset, lenBytes);
            Write(offset + lenBytes.Length, bytes);
        }
        public unsafe byte[] ReadBytes(int offset, int count)
        {
            byte* buf = (byte*)0;
            using var view = _sharedMemory.CreateViewStream();
            CheckRange(view, offset, count);
            byte[] buffer = new byte[count];
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref buf);
            try
            {
                Marshal.Copy(IntPtr.Add(new IntPtr(buf), offset), buffer, 0, count);
            }
            finally
            {
                view.SafeMemoryMappedViewHandle.ReleasePointer();
            }

            return buffer;
        }
        public string ReadString(int offset)
        {
            var lenBytes = ReadBytes(offset, 4);
            // This rebuilds the length in the order it was written, so 2C 01 00 00 gives 0x2C |
            // 0x01 << 8 = 300.
            var length = lenBytes[0]
                | (lenBytes[1] << 8)
                | (lenBytes[2] << 16)
                | (lenBytes[3] << 24);
            var bytes = ReadBytes(offset + 4, length);
            return Encoding.Default.GetString(bytes);
        }
        private static void CheckRange(MemoryMappedViewStream view, int offset, int count)
        {
            // The sum is widened to long, so an offset of int.MaxValue with a count of 1 gives
            // 2147483648 and throws instead of wrapping to a negative value.
            if (offset < 0 || count < 0 || (long)offset + count > view.Capacity)
            {
                throw new ArgumentOutOfRangeException("offset");
            }
        }
        private void Dispose(bool disposing)
        {
            // The flag makes a second Dispose call do nothing.
            if (!_disposed)
            {
                if (disposing)
                {
                    _sharedMemory.Dispose();
                }

                _disposed = true;
            }
        }
    }
}

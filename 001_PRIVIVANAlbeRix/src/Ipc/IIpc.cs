/*
 * Disposable inter-process channel that is written and read at byte offsets, as raw bytes or
 * strings.
 */
using System;

namespace PRIVIVAN.AlbeRix.Ipc
{
    public interface IIpc : IDisposable
    {
        void Write(int offset, byte[] data);
        void Write(int offset, string s);
        byte[] ReadBytes(int offset, int count);
        string ReadString(int offset);
    }
}

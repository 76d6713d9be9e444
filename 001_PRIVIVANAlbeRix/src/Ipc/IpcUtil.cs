/*
 * Both methods pick the implementation from the IpcType value and return it as IIpc, so callers
 * depend only on that interface.
 */
using System;

namespace PRIVIVAN.AlbeRix.Ipc
{
    /// <summary>
    /// Creates or opens a block of memory shared between processes, of the given kind.
    /// </summary>
    public static class IpcUtil
    {
        /// <summary>
        /// MemoryMap is the only kind either method handles.
        /// </summary>
        public enum IpcType
        {
            MemoryMap
        }

        public static IIpc CreateNew(IpcType type, string name, int size)
        {
            switch (type)
            {
                case IpcType.MemoryMap:
                    return MemoryMappedIpc.CreateNew(name, size);
                default:
                    // Reached only by an IpcType value outside the enum's named members, such as a
                    // cast integer.
                    throw new NotSupportedException(type.ToString());
            }
        }

        public static IIpc Open(IpcType type, string name)
        {
            switch (type)
            {
                case IpcType.MemoryMap:
                    return MemoryMappedIpc.Open(name);
                default:
                    throw new NotSupportedException(type.ToString());
            }
        }
    }
}

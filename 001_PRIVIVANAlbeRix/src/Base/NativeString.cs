/*
 * Copies a managed string into unmanaged memory as a null-terminated UTF-16 string for native
 * code, and reads such pointers back into managed strings; calling Dispose releases that memory.
 */
using System;
using System.Runtime.InteropServices;

namespace PRIVIVAN.AlbeRix.Base
{
    public class NativeString : IDisposable
    {
        /// <summary>
        /// Makes repeated Dispose calls free NativePtr at most once.
        /// </summary>
        bool _disposed;

        public IntPtr NativePtr { get; private set; }


        public NativeString(string str)
        {
            NativePtr = Marshal.StringToHGlobalUni(str);
        }

        ~NativeString()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public static string FromNative(IntPtr intPtr)
        {
            // Reads UTF-16 characters up to the first null terminator.
            return Marshal.PtrToStringUni(intPtr);
        }

        void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // unmanaged memory: freed on Dispose and by the finalizer alike
                Marshal.FreeHGlobal(NativePtr);

                _disposed = true;
            }
        }

    }
}

using System;

namespace PRIVIVAN.AlbeRix.Platform
{
    /// <summary>
    /// The data sent with a PlatformMessage (on Windows the WParam and LParam).
    /// </summary>
    public class PlatformMessageInfo
    {
        public IntPtr NativeData1 { get; set; }

        public IntPtr NativeData2 { get; set; }
    }
}

using System;

namespace PRIVIVAN.AlbeRix.ComEngine.Iso15765
{
    /// <summary>
    /// Class that contains information on the Protocol Control Information
    /// of an ISO-15765-2 Segment
    /// </summary>
    public struct PciInfo
    {
        public int Size;
        public Func<byte[], int, int> GetPci;

        public PciInfo(int size, Func<byte[], int, int> getPci)
            : this()
        {
            Size = size;
            GetPci = getPci;
        }
    }
}

namespace PRIVIVAN.AlbeRix.ComEngine.Iso15765
{
    /// <summary>
    /// Class that holds variables used in a transport layer session
    /// </summary>
    internal class TransportSession
    {
        public TransportSession()
        {
        }

        public byte BlockSize { get; set; }

        public byte StMin { get; set; }

        public int ConsecutiveSent { get; set; }

        public byte SequenceNumber { get; set; }
    }
}

/*
 * Reads a single value, the EEC1 source address, from the first byte of a payload. Create is the
 * only way to build an instance, and any further bytes are ignored.
 */
namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Messages
{
    public class MiscConfigMessage_2
    {
        #region Public Constants

        public const int PGN = 65301;

        #endregion

        #region Public Properties

        public int EEC1SourceAddress { get; set; }

        #endregion

        #region Private Constructors

        private MiscConfigMessage_2()
        {
        }

        #endregion

        #region Public Methods

        public static MiscConfigMessage_2 Create(byte[] data)
        {
            // An empty array throws IndexOutOfRangeException here.
            var msg = new MiscConfigMessage_2
            {
                EEC1SourceAddress = data[0]
            };

            return msg;
        }

        #endregion
    }
}

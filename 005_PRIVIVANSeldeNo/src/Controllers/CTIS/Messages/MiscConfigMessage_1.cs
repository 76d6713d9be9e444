/*
 * Decodes a pressure check interval, a CCVS source address, a reset counter and front and rear
 * tire volumes from an eight-byte payload. Unlike the engineering-screen decoders, it keeps no raw
 * array.
 */
namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Messages
{
    public class MiscConfigMessage_1
    {
        #region Public Constants

        public const int PGN = 65291;

        #endregion

        #region Public Properties

        public int PressureCheckInterval { get; set; }
        public int ResetCounter { get; set; }
        public double FrontTireVolume { get; set; }
        public double RearTireVolume { get; set; }
        public int CCVSSourceAddress { get; set; }

        #endregion

        #region Private Constructors

        private MiscConfigMessage_1()
        {
        }

        #endregion

        #region Public Methods

        public static MiscConfigMessage_1 Create(byte[] data)
        {
            // Bytes 0 and 1 are copied unscaled. The volumes are 16-bit values in tenths, low byte
            // first, so bytes 0xF4, 0x01 give 500 and then 50.0.
            var msg = new MiscConfigMessage_1
            {
                PressureCheckInterval = data[0],
                CCVSSourceAddress = data[1],
                ResetCounter = data[2] | (data[3] << 8),
                FrontTireVolume = (data[4] | (data[5] << 8)) * 0.1,
                RearTireVolume = (data[6] | (data[7] << 8)) * 0.1,
            };

            return msg;
        }

        #endregion
    }
}

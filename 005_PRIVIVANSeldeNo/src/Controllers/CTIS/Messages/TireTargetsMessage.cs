/*
 * Decodes four channel target tire pressures, each a 16-bit value in tenths, low byte first. An
 * instance can be built empty, built from data, or refilled through InitFromData, and every path
 * shares Init.
 */
using PRIVIVAN.AlbeRix.ComEngine.J1939;

namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Messages
{
    public class TireTargetsMessage : J1939Message
    {
        #region Public Constants

        public const int PGN = 0xFF13;

        #endregion

        #region Public Properties

        public double TirePressureTargetChan1 { get; set; }
        public double TirePressureTargetChan2 { get; set; }
        public double TirePressureTargetChan3 { get; set; }
        public double TirePressureTargetChan4 { get; set; }

        public override int MessagePgn { get { return PGN; } }

        #endregion

        #region Constructors

        /// <summary>
        /// Passes null to the base and leaves all four targets at 0.
        /// </summary>
        public TireTargetsMessage()
            : base(null)
        {
        }

        public TireTargetsMessage(byte[] data)
            : base(data)
        {
            Init(this, data);
        }

        #endregion

        public override void InitFromData(byte[] data)
        {
            Init(this, data);
        }

        private static void Init(TireTargetsMessage msg, byte[] data)
        {
            // Bytes 0x5E, 0x01 give 350 and then 35.0. An array shorter than eight bytes throws
            // IndexOutOfRangeException.
            msg.TirePressureTargetChan1 = (0 + (data[1] << 8) + data[0]) * 0.1;
            msg.TirePressureTargetChan2 = (0 + (data[3] << 8) + data[2]) * 0.1;
            msg.TirePressureTargetChan3 = (0 + (data[5] << 8) + data[4]) * 0.1;
            msg.TirePressureTargetChan4 = (0 + (data[7] << 8) + data[6]) * 0.1;
        }
    }
}

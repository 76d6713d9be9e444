/*
 * Decodes front and rear maximum and minimum target tire pressures from an eight-byte payload,
 * each a 16-bit value in tenths of a psi, low byte first. It also records the source address that
 * the caller passes in.
 */
namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Messages
{
    public class TargetLimitsMessage
    {
        #region Public Constants

        public const int PGN = 65295;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the source address of this message.
        /// </summary>
        public int SourceAddress { get; set; }

        /// <summary>
        /// Maximum Target Tire Pressure in psi.
        /// </summary>
        public float MaxFrontTirePressureTarget { get; set; }

        /// <summary>
        /// Minimum Target Tire Pressure in psi.
        /// </summary>
        public float MinFrontTirePressureTarget { get; set; }

        /// <summary>
        /// Maximum Target Tire Pressure in psi.
        /// </summary>
        public float MaxRearTirePressureTarget { get; set; }

        /// <summary>
        /// Minimum Target Tire Pressure in psi.
        /// </summary>
        public float MinRearTirePressureTarget { get; set; }

        #endregion

        #region Private Constructors

        /// <summary>
        /// Private so that Create, which sets all five properties, is the only way to make an
        /// instance.
        /// </summary>
        private TargetLimitsMessage()
        {
        }

        #endregion

        #region Public Methods

        public static TargetLimitsMessage Create(int sourceAddress, byte[] data)
        {
            // The shift binds tighter than the OR, so data[1] << 8 is formed first: bytes 0xE8,
            // 0x03 give 1000 and then 100.0. An array shorter than eight bytes throws
            // IndexOutOfRangeException.
            TargetLimitsMessage msg = new TargetLimitsMessage()
            {
                SourceAddress = sourceAddress,
                MaxFrontTirePressureTarget = (data[0] | data[1] << 8) * 0.1f,
                MinFrontTirePressureTarget = (data[2] | data[3] << 8) * 0.1f,
                MaxRearTirePressureTarget = (data[4] | data[5] << 8) * 0.1f,
                MinRearTirePressureTarget = (data[6] | data[7] << 8) * 0.1f,
            };

            return msg;
        }

        #endregion
    }
}

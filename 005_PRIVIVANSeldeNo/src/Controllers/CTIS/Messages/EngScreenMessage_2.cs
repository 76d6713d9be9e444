/*
 * Decodes one engineering-screen payload into per-channel minimum and pseudo target pressures,
 * each byte counting half-psi steps. Create is the only way to build an instance, because the
 * constructor is private. It reads eight bytes in fixed positions and halves them. It also derives
 * a front minimum from the larger raw value of channels 1 and 2, and a rear minimum from channels
 * 3 and 4. The caller's array is kept by reference in Raw, so later writes to that array show
 * through Raw but not through the decoded properties.
 */
namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Messages
{
    /// <summary>
    /// Contains channel minimum target pressure information.
    /// </summary>
    public class EngScreenMessage_2
    {
        #region Public Constants

        public const int PGN = 65286;

        #endregion

        #region Public Properties

        /// <summary>
        /// Indicates the front pressure switch minimum in psi. This is the maximum of the channel WV_INIT_MIN values for
        /// front channels.
        /// </summary>
        public int FrontWVInitMin { get; set; }
        /// <summary>
        /// Indicates the rear pressure switch minimum in psi. This is the maximum of the channel WV_INIT_MIN values for
        /// rear channels.
        /// </summary>
        public int RearWVInitMin { get; set; }
        /// <summary>
        /// Indicates the channel 1 minimum pressure in psi.
        /// </summary>
        public byte Ch1WvInitMinEng { get; set; }
        /// <summary>
        /// Indicates the channel 2 minimum pressure in psi.
        /// </summary>
        public byte Ch2WvInitMinEng { get; set; }
        /// <summary>
        /// Indicates the channel 3 minimum pressure in psi. If the vehicle configuration does not use this channel, the
        /// controller should set this value to the same as the channel 4 value, so taking the maximum of all channels provides
        /// the correct 
        /// front channel minimum.
        /// </summary>
        public byte Ch3WvInitMinEng { get; set; }
        /// <summary>
        /// Indicates the channel 4 minimum pressure in psi. If the vehicle configuration does not use this channel, the
        /// controller should set this value to the same as the channel 3 value, so taking the maximum of all channels provides
        /// the correct rear channel minimum.
        /// </summary>
        public byte Ch4WvInitMinEng { get; set; }
        /// <summary>
        /// Indicates the pseudo target pressure for channel 1 in psi. Pseudo target is used during pressure check and inflate.
        /// </summary>
        public byte Ch1PseudoTargetEng { get; set; }
        /// <summary>
        /// Indicates the pseudo target pressure for channel 2 in psi. Pseudo target is used during pressure check and inflate.
        /// </summary>
        public byte Ch2PseudoTargetEng { get; set; }
        /// <summary>
        /// Indicates the pseudo target pressure for channel 3 in psi. Pseudo target is used during pressure check and inflate.
        /// If the vehicle configuration does not use this channel, the controller should set this value to the same as the
        /// channel 4 value.
        /// </summary>
        public byte Ch3PseudoTargetEng { get; set; }
        /// <summary>
        /// Indicates the pseudo target pressure for channel 4 in psi. Pseudo target is used during pressure check and inflate.
        /// If the vehicle configuration does not use this channel, the controller should set this value to the same as the
        /// channel 3 value.
        /// </summary>
        public byte Ch4PseudoTargetEng { get; set; }
        /// <summary>
        /// Gets the raw data packet for this message.
        /// </summary>
        public byte[] Raw { get; private set; }

        #endregion

        #region Private Constructors

        /// <summary>
        /// Private so that instances only come from Create, which fills every property.
        /// </summary>
        private EngScreenMessage_2()
        {
        }

        #endregion Private Constructors

        #region Public Methods

        /// <summary>
        /// Create a Create Message instance from the data array.
        /// </summary>
        /// <param name="data">Composite data array.</param>
        /// <returns>Message instance.</returns>
        public static EngScreenMessage_2 Create(byte[] data)
        {
            // Needs at least eight bytes. A shorter array throws IndexOutOfRangeException at the
            // first missing index, and a null array throws NullReferenceException before any
            // pressure is set.
            EngScreenMessage_2 msg = new EngScreenMessage_2();
            msg.Raw = data;
            // The larger raw byte is picked before scaling. Halving keeps the order, so this
            // equals the larger of the two scaled channel values. The int cast truncates: raw 121
            // gives 60.5 and then 60.
            double frontMax = data[0] > data[1] ? data[0] : data[1];
            msg.FrontWVInitMin = (int)(frontMax * 0.5);
            // Same rule for the rear pair in bytes 2 and 3: raw 80 and 95 give 95, then 47.5,
            // stored as 47.
            double rearMax = data[2] > data[3] ? data[2] : data[3];
            msg.RearWVInitMin = (int)(rearMax * 0.5);
            // Each channel byte is halved and truncated back to a byte, so the result is always 0
            // to 127; raw 255 becomes 127.
            msg.Ch1WvInitMinEng = (byte)(data[0] * 0.5);
            msg.Ch2WvInitMinEng = (byte)(data[1] * 0.5);
            msg.Ch3WvInitMinEng = (byte)(data[2] * 0.5);
            msg.Ch4WvInitMinEng = (byte)(data[3] * 0.5);
            // Bytes 4 to 7 hold the pseudo targets in channel order, scaled and truncated the same
            // way as the minimums.
            msg.Ch1PseudoTargetEng = (byte)(data[4] * 0.5);
            msg.Ch2PseudoTargetEng = (byte)(data[5] * 0.5);
            msg.Ch3PseudoTargetEng = (byte)(data[6] * 0.5);
            msg.Ch4PseudoTargetEng = (byte)(data[7] * 0.5);
            return msg;
        }

        #endregion Public Methods
    }
}

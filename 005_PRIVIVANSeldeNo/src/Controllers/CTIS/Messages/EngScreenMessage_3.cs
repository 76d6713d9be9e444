/*
 * Decodes supply and vent solenoid counters for four channels from a 24-byte payload, with each
 * counter stored as three bytes, low byte first. Create reads the supply counters from bytes 0 to
 * 11 and the vent counters from bytes 12 to 23, in channel order. It keeps the caller's array by
 * reference in Raw.
 */
namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Messages
{
    /// <summary>
    /// There is no private constructor here, so callers can also create an instance with new; its
    /// counters are then zero and Raw is null.
    /// </summary>
    public class EngScreenMessage_3
    {
        #region Public Constants

        public const int PGN = 65287;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the number of channel 1 supply solenoid counts.
        /// </summary>
        public int Ch1SupplySolenoidCountsEng { get; set; }
        /// <summary>
        /// Gets or sets the number of channel 2 supply solenoid counts.
        /// </summary>
        public int Ch2SupplySolenoidCountsEng { get; set; }
        /// <summary>
        /// Gets or sets the number of channel 3 supply solenoid counts.
        /// </summary>
        public int Ch3SupplySolenoidCountsEng { get; set; }
        /// <summary>
        /// Gets or sets the number of channel 4 supply solenoid counts.
        /// </summary>
        public int Ch4SupplySolenoidCountsEng { get; set; }
        /// <summary>
        /// Gets or sets the number of channel 1 vent solenoid counts.
        /// </summary>
        public int Ch1VentSolenoidCountsEng { get; set; }
        /// <summary>
        /// Gets or sets the number of channel 2 vent solenoid counts.
        /// </summary>
        public int Ch2VentSolenoidCountsEng { get; set; }
        /// <summary>
        /// Gets or sets the number of channel 3 vent solenoid counts.
        /// </summary>
        public int Ch3VentSolenoidCountsEng { get; set; }
        /// <summary>
        /// Gets or sets the number of channel 4 vent solenoid counts.
        /// </summary>
        public int Ch4VentSolenoidCountsEng { get; set; }
        /// <summary>
        /// Gets the raw data packet for this message.
        /// </summary>
        public byte[] Raw { get; private set; }


        #endregion

        #region Public Methods

        /// <summary>
        /// Create a Create Message instance from the data array.
        /// </summary>
        /// <param name="data">Composite data array.</param>
        /// <returns>Message instance.</returns>
        public static EngScreenMessage_3 Create(byte[] data)
        {
            // Each counter is assembled low byte first: bytes 0x10, 0x27, 0x00 give 0x10 | 0x2700
            // | 0 = 10000. Three bytes reach at most 16,777,215, which always fits a positive int.
            // An array shorter than 24 bytes throws IndexOutOfRangeException, and bytes past index
            // 23 are ignored.
            var msg = new EngScreenMessage_3
            {
                Raw = data,
                Ch1SupplySolenoidCountsEng = data[0] | (data[1] << 8) | (data[2] << 16),
                Ch2SupplySolenoidCountsEng = data[3] | (data[4] << 8) | (data[5] << 16),
                Ch3SupplySolenoidCountsEng = data[6] | (data[7] << 8) | (data[8] << 16),
                Ch4SupplySolenoidCountsEng = data[9] | (data[10] << 8) | (data[11] << 16),
                Ch1VentSolenoidCountsEng = data[12] | (data[13] << 8) | (data[14] << 16),
                Ch2VentSolenoidCountsEng = data[15] | (data[16] << 8) | (data[17] << 16),
                Ch3VentSolenoidCountsEng = data[18] | (data[19] << 8) | (data[20] << 16),
                Ch4VentSolenoidCountsEng = data[21] | (data[22] << 8) | (data[23] << 16)
            };

            return msg;
        }

        #endregion
    }
}

/*
 * Decodes hours of operation, an effective orifice value, timeout limits and overspeed timings
 * from an eight-byte payload, with no scaling applied to any field. The two 16-bit values come
 * first, low byte first. Four single-byte values follow, and the array is kept in Raw.
 */
namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Messages
{
    /// <summary>
    /// A public default constructor also exists, which leaves every field zero and Raw null.
    /// </summary>
    public class EngScreenMessage_5
    {
        #region Public Constants

        public const int PGN = 65296;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the hours of operation.
        /// </summary>
        public int HoursOfOperationEng { get; set; }
        /// <summary>
        /// Gets or sets the value for the effective orifice diameter of water valve.
        /// </summary>
        public int WvEffectiveOrificeEng { get; set; }
        /// <summary>
        /// Gets or sets the maximum pressure change for water valve timeout.
        /// </summary>
        public byte WvTimeoutMaxEng { get; set; }
        /// <summary>
        /// Gets or sets the minimum pressure change for water valve timeout.
        /// </summary>
        public byte WvTimeoutMinEng { get; set; }
        /// <summary>
        /// Gets or sets the overspeed warning time.
        /// </summary>
        public byte OverspeedWarnTimeEng { get; set; }
        /// <summary>
        /// Gets or sets the overspeed bump time.
        /// </summary>
        public byte OverspeedBumpTimeEng { get; set; }
        /// <summary>
        /// Gets a reference to the raw data packets.
        /// </summary>
        public byte[] Raw { get; private set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Create a Create Message instance from the data array.
        /// </summary>
        /// <param name="data">Composite data array.</param>
        /// <returns>Message instance.</returns>
        public static EngScreenMessage_5 Create(byte[] data)
        {
            // Bytes 0xE8, 0x03 in positions 0 and 1 give HoursOfOperationEng 1000, and the 16-bit
            // fields top out at 65535. Bytes 4 to 7 are copied unchanged. An array shorter than
            // eight bytes throws IndexOutOfRangeException.
            var msg = new EngScreenMessage_5
            {
                Raw = data,
                HoursOfOperationEng = data[0] | (data[1] << 8),
                WvEffectiveOrificeEng = data[2] | (data[3] << 8),
                WvTimeoutMaxEng = data[4],
                WvTimeoutMinEng = data[5],
                OverspeedWarnTimeEng = data[6],
                OverspeedBumpTimeEng = data[7]
            };

            return msg;
        }

        #endregion
    }
}

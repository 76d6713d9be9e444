/*
 * Decodes a supply dump count and five supply and valve tuning bytes from the first seven bytes of
 * a payload; byte 7 is not read. The count is a 16-bit value, low byte first. The other five
 * fields are copied unscaled, and the source array is kept in Raw.
 */
namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Messages
{
    public class EngScreenMessage_6
    {
        #region Public Constants

        public const int PGN = 65297;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the count of supply dump.
        /// </summary>
        public int SupplyDumpCountEng { get; set; }
        /// <summary>
        /// Gets or sets the coefficient of temperature compensation during supply.
        /// </summary>
        public byte InflateCoefEng { get; set; }
        /// <summary>
        /// Gets or sets the minimum pressure rise for supply.
        /// </summary>
        public byte PPVMinEng { get; set; }
        /// <summary>
        /// Gets or sets the minimum pitch of Water Valve.
        /// </summary>
        public byte WVInitEng { get; set; }
        /// <summary>
        /// Gets or sets the default opening value of Water Valve.
        /// </summary>
        public byte WVOpenDefaultEng { get; set; }
        /// <summary>
        /// Gets or sets the opening pulse of Water Valve during PCHECK.
        /// </summary>
        public byte WVInitDeltaEng { get; set; }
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
        public static EngScreenMessage_6 Create(byte[] data)
        {
            // Bytes 0x2C, 0x01 at positions 0 and 1 give SupplyDumpCountEng 300. Positions 2 to 6
            // map one to one onto the five byte properties. An array shorter than seven bytes
            // throws IndexOutOfRangeException, while a longer one is accepted and its extra bytes
            // are ignored.
            var msg = new EngScreenMessage_6
            {
                Raw = data,
                SupplyDumpCountEng = data[0] | (data[1] << 8),
                InflateCoefEng = data[2],
                PPVMinEng = data[3],
                WVInitEng = data[4],
                WVOpenDefaultEng = data[5],
                WVInitDeltaEng = data[6]
            };

            return msg;
        }

        #endregion
    }
}

/*
 * Decodes four per-channel valve cycle counters from the first twelve bytes of a payload, using
 * three bytes per channel, low byte first, and keeps the source array in Raw.
 */
namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Messages
{
    /// <summary>
    /// Has the default public constructor, so an instance made with new has zero counters and a
    /// null Raw until it is built through Create.
    /// </summary>
    public class EngScreenMessage_4
    {
        #region Public Constants

        public const int PGN = 65288;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the number of channel 1 water valve cycles.
        /// </summary>
        public int Ch1WvCycleCountsEng { get; set; }
        /// <summary>
        /// Gets or sets the number of channel 2 water valve cycles.
        /// </summary>
        public int Ch2WvCycleCountsEng { get; set; }
        /// <summary>
        /// Gets or sets the number of channel 3 water valve cycles.
        /// </summary>
        public int Ch3WvCycleCountsEng { get; set; }
        /// <summary>
        /// Gets or sets the number of channel 4 water valve cycles.
        /// </summary>
        public int Ch4WvCycleCountsEng { get; set; }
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
        public static EngScreenMessage_4 Create(byte[] data)
        {
            // Channel n uses bytes 3(n−1) to 3(n−1)+2, low byte first: bytes 0xA0, 0x86, 0x01 give
            // 100000. Fewer than twelve bytes throws IndexOutOfRangeException.
            var msg = new EngScreenMessage_4
            {
                Raw = data,
                Ch1WvCycleCountsEng = data[0] | (data[1] << 8) | (data[2] << 16),
                Ch2WvCycleCountsEng = data[3] | (data[4] << 8) | (data[5] << 16),
                Ch3WvCycleCountsEng = data[6] | (data[7] << 8) | (data[8] << 16),
                Ch4WvCycleCountsEng = data[9] | (data[10] << 8) | (data[11] << 16)
            };

            return msg;
        }

        #endregion
    }
}

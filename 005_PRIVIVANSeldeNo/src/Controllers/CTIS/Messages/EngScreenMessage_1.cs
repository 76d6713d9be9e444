/*
 * Wraps an 8-byte PGN 0xFF05 payload by copying each byte, unscaled, into one of eight properties.
 * Bytes 0-3 are the channel 1-4 mode transition timers, and bytes 4-7 are the channel 1-4
 * calculated times to target.
 */
namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Messages
{
    public class EngScreenMessage_1
    {
        public const int PGN = 0xFF05;

        public byte[] Raw { get; private set; }

        /// <summary>
        /// Timer for [ CH1 ] for the current mode (Supply or Exhaust) Timer =
        ///  Calculated time (Supply or Exhaust) – CTIS. With a resolution of 1 sec/bit
        /// and an offset of 0.
        /// </summary>
        public byte Ch1ModeTransitionTimerEng { get; set; }

        public byte Ch2ModeTransitionTimerEng { get; set; }

        public byte Ch3ModeTransitionTimerEng { get; set; }

        public byte Ch4ModeTransitionTimerEng { get; set; }

        public byte Ch1ModeCalculatedTimeToTargetEng { get; set; }

        public byte Ch2ModeCalculatedTimeToTargetEng { get; set; }

        public byte Ch3ModeCalculatedTimeToTargetEng { get; set; }

        public byte Ch4ModeCalculatedTimeToTargetEng { get; set; }

        public static EngScreenMessage_1 Create(byte[] data)
        {
            EngScreenMessage_1 message = new EngScreenMessage_1();

            // Raw holds the caller's array itself, not a copy, so later writes to that array show
            // through Raw while the byte properties keep the values read here. The payload needs
            // at least eight bytes or the indexing below throws.
            message.Raw = data;

            message.Ch1ModeTransitionTimerEng = data[0];
            message.Ch2ModeTransitionTimerEng = data[1];
            message.Ch3ModeTransitionTimerEng = data[2];
            message.Ch4ModeTransitionTimerEng = data[3];
            message.Ch1ModeCalculatedTimeToTargetEng = data[4];
            message.Ch2ModeCalculatedTimeToTargetEng = data[5];
            message.Ch3ModeCalculatedTimeToTargetEng = data[6];
            message.Ch4ModeCalculatedTimeToTargetEng = data[7];

            return message;
        }
    }
}

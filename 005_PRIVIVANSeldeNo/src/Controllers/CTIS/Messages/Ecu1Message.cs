/*
 * Decodes engine speed from bytes 3 and 4 of a PGN 61444 payload as a little-endian count of 0.125
 * rpm steps; e.g. 0x1F40 (8000) gives 1000 rpm.
 */
namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Messages
{
    public class Ecu1Message
    {
        public const int PGN = 61444;

        /// <summary>
        /// RPM
        /// </summary>
        public float EngineSpeed { get; set; }

        private Ecu1Message()
        {
        }

        public static Ecu1Message Create(byte[] data)
        {
            var message = new Ecu1Message();


            var i32Rpm = data[3] |
                          (data[4] << 8);

            message.EngineSpeed = i32Rpm * 0.125f;

            return message;
        }
    }
}

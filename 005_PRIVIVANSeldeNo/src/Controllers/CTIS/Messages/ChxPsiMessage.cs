namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Messages
{
    public class ChxPsiMessage
    {
        public enum State
        {
            Valid,
            Error,
            NotAvailable
        }

        public const int PGN = 65283;

        /// <summary>
        ///  Channel ‘n’ Dynamic Pressure (Tire or AES).
        /// </summary>
        public double Ch1DynamicPressure { get; set; }

        /// <summary>
        ///  Channel ‘n’ Dynamic Pressure (Tire or AES).
        /// </summary>
        public double Ch2DynamicPressure { get; set; }

        /// <summary>
        ///  Channel ‘n’ Dynamic Pressure (Tire or AES).
        /// </summary>
        public double Ch3DynamicPressure { get; set; }

        /// <summary>
        ///  Channel ‘n’ Dynamic Pressure (Tire or AES).
        /// </summary>
        public double Ch4DynamicPressure { get; set; }

        /// <summary>
        /// States for Channels n.
        /// </summary>
        public State[] DynamicPressureStates { get; set; }

        public static ChxPsiMessage Create(byte[] data)
        {
            ChxPsiMessage chxPsiMessage = new ChxPsiMessage();

            chxPsiMessage.Ch1DynamicPressure = (data[0] | (data[1] << 8))*0.1f;
            chxPsiMessage.Ch2DynamicPressure = (data[2] | (data[3] << 8)) * 0.1f;
            chxPsiMessage.Ch3DynamicPressure = (data[4] | (data[5] << 8)) * 0.1f;
            chxPsiMessage.Ch4DynamicPressure = (data[6] | (data[7] << 8)) * 0.1f;

            chxPsiMessage.DynamicPressureStates = new State[4];

            //[error|notav|ok|ok|ok|ok|error|notav]
            //[11111111 11111110 11111111 11111111 11111111 11111111 11111111 11111111]
            for (int i = 0,chIndex=0; i < 8; i+=2,chIndex++)
            {
                if (data[i] == 0xFF && data[i + 1] == 0xFE)
                {
                    chxPsiMessage.DynamicPressureStates[chIndex] = State.Error;
                }
                else if (data[i] == 0xFF && data[i + 1] == 0xFF)
                {
                    chxPsiMessage.DynamicPressureStates[chIndex] = State.NotAvailable;
                }
            }

            return chxPsiMessage;
        }
    }
}

/*
 * Decodes tire condition data in two layouts. CreatePgnStandard reads one tire per payload from
 * the standard tire condition group: location, pressure, temperature, status bits and leak rate.
 * CreatePgnPropB reads four tire pressures from a proprietary payload as 16-bit values in tenths,
 * low byte first. It assigns them to axles 0 and 1 at lateral positions 0 and 1, and flags the
 * 0xFEFF and 0xFFFF markers through Status.
 */
namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Messages
{
    public class TireConditionMessage
    {
        #region Public Constants

        public const int PGNStandard = 0xFEF4;
        public const int PGNPropB = 0xFF04;

        #endregion

        #region Public Properties

        public Tire TireLocation { get; set; }
        public float TirePressure { get; set; }
        public float TireTemperature { get; set; }
        public int WheelSensorStatus { get; set; }
        public TireStatus Status { get; set; }
        public int WheelEndFault { get; set; }
        public int TireAirLeakageRate { get; set; }
        public int TirePressureThresholdDetection { get; set; }

        #endregion

        #region Public Methods

        public static TireConditionMessage CreatePgnStandard(byte[] data)
        {
            // Location comes from the nibbles of byte 0, so 0x21 gives axle 2, lateral 1, and
            // pressure raw 100 gives about 58.0. Temperature and leak rate are read high byte
            // first: temperature bytes 0x25, 0x80 give 9600, then 300 − 273 = 27. Only the top
            // three bits of byte 7 are read.
            TireConditionMessage msg = new TireConditionMessage()
            {
                TireLocation = new Tire
                {
                    LateralLocation = (data[0] & 0x0F),
                    AxleLocation = (data[0] & 0xF0) >> 4,
                },
                TirePressure = data[1] * 0.580151f,
                TireTemperature = (data[2] << 8 | data[3]) * 0.03125f - 273f,
                WheelSensorStatus = (data[4] & 0x03),
                Status = (TireStatus)((data[4] & 0x0C) >> 2),
                WheelEndFault = (data[4] & 0x30) >> 4,
                TireAirLeakageRate = data[5] << 8 | data[6],
                TirePressureThresholdDetection = (data[7] & 0xE0) >> 5,
            };

            return msg;
        }   

        public static TireConditionMessage[] CreatePgnPropB(int pgn, byte[] data)
        {
            const float coefficient = 0.1f;
            // The value variable is reused for all four tires and compared as a float, which holds
            // every 16-bit integer exactly.
            float value = 0.0f;
            int startAxle = 0;
            // All four results start with Status Ok, the enum's first member, which only the two
            // marker values replace.
            TireConditionMessage[] msg = new TireConditionMessage[4]
            {
                new TireConditionMessage (),
                new TireConditionMessage (),
                new TireConditionMessage (),
                new TireConditionMessage (),
            };

            value = (float)((data[1] << 8) | data[0]);            
            // TirePressure is still set when a marker is found, so 0xFFFF gives 6553.5 alongside
            // Status NotSupported.
            if (value == 0xFEFF)
            {
                msg[0].Status = TireStatus.Error;
            }
            else if (value == 0xFFFF)
            {
                msg[0].Status = TireStatus.NotSupported;
            }

            msg[0].TireLocation = new Tire()
            {
                AxleLocation = startAxle,
                LateralLocation = 0
            };
            msg[0].TirePressure = value * coefficient;

            // Bytes 2 and 3 give the second tire on the same axle, lateral position 1.
            value = (float)((data[3] << 8) | data[2]);
            if (value == 0xFEFF)
            {
                msg[1].Status = TireStatus.Error;
            }
            else if (value == 0xFFFF)
            {
                msg[1].Status = TireStatus.NotSupported;
            }

            msg[1].TireLocation = new Tire()
            {
                AxleLocation = startAxle,
                LateralLocation = 1
            };
            msg[1].TirePressure = value * coefficient;



            // Bytes 4 to 7 cover axle startAxle + 1, again at lateral positions 0 and then 1.
            value = (float)((data[5] << 8) | data[4]);            
            if (value == 0xFEFF)
            {
                msg[2].Status = TireStatus.Error;
            }
            else if (value == 0xFFFF)
            {
                msg[2].Status = TireStatus.NotSupported;
            }

            msg[2].TireLocation = new Tire()
            {
                AxleLocation = startAxle + 1,
                LateralLocation = 0
            };
            msg[2].TirePressure = value * coefficient;

            value = (float)((data[7] << 8) | data[6]);
            if (value == 0xFEFF)
            {
                msg[3].Status = TireStatus.Error;
            }
            else if (value == 0xFFFF)
            {
                msg[3].Status = TireStatus.NotSupported;
            }

            msg[3].TireLocation = new Tire()
            {
                AxleLocation = startAxle + 1,
                LateralLocation = 1
            };
            msg[3].TirePressure = value * coefficient;

            return msg;
        }

        #endregion        

        /// <summary>
        /// Ok is 0, the default Status. In CreatePgnStandard the two-bit field maps 0 to 3 straight
        /// onto these four members.
        /// </summary>
        public enum TireStatus
        {
            Ok,
            TireLeak,
            Error,
            NotSupported,
        }

        #region Public Classes

        public class Tire
        {
            public int LateralLocation { get; set; }
            public int AxleLocation { get; set; }            
        }

        #endregion
    }
}

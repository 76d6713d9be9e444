/*
 * Decodes a received configuration payload for PGN 0xFF0A. Create splits byte 0 into the terrain
 * count (low nibble) and the load count (high nibble), and copies byte 1 as the load text index.
 * It also scales bytes 3 and 4 by 0.2 into the battery voltage limits; e.g. 0x35 gives 5 terrains
 * and 3 loads, and 140 gives 28.0. Properties it doesn't assign keep their default values.
 */
namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Messages
{
    public class ConfigMessage_1
    {
        public const int PGN = 0xFF0A;

        public int MessageFormat { get; set; }

        public int NumberOfTerrains { get; set; }

        public int NumberOfLoads { get; set; }

        public float MaxTirePressureFront { get; set; }

        public float MaxTirePressureRear { get; set; }

        public float MinTirePressureFront { get; set; }

        public float MinTirePressureRear { get; set; }

        public int LoadTextIndex { get; set; }

        public CTISController.VehicleConfigType VehicleConfig { get; set; }

        public float BatteryVoltageMax { get; set; }

        public float BatteryVoltageMin { get; set; }

        private ConfigMessage_1()
        {

        }

        public static ConfigMessage_1 Create(byte[] data)
        {
            ConfigMessage_1 configMessage = new ConfigMessage_1();

            configMessage.NumberOfTerrains = data[0] & 15;
            configMessage.NumberOfLoads = (data[0] & 240) >> 4;
            configMessage.LoadTextIndex = data[1];
            configMessage.BatteryVoltageMax = data[3] * (1/5.0f);
            configMessage.BatteryVoltageMin = data[4] * (1 / 5.0f);            

            return configMessage;
        }
    }
}

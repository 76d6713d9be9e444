/*
 * Decodes a status payload into system mode, requested and reported suspension modes, battery
 * voltage, vehicle speed and engine speed. Bytes 0 to 2 are cast directly to enums, so undefined
 * codes survive as unnamed values. Bytes 3 to 5 are scaled only when they are not 0xFE or 0xFF,
 * and those two values are stored unscaled so they stay recognisable.
 */
namespace PRIVIVAN.SeldeNo.Controllers.Bus.Messages
{
  public class StatusMessage
  {
    public const int PGN = 0xFF08;

    public enum SystemMode : int
    {
      Normal = 0,
      Diagnostic = 1,
      Shutdown = 2,
      NotAvailable = 0x0F
    }

    public enum SuspensionModeReq : int
    {
      LevelNotSpecified = 0,
      RideHeight = 1,
      LowRide = 2,
      OverRaise = 3,
      PresetLevel = 4,
      Custom = 5,
      UpperLevel = 6,
      LowerLevel = 7,
      Stop = 8,
      Raising = 9,
      Lowering = 10,
      HeightCal = 11,
      ShippingLevel = 12,
      FrontKneel = 13,
      RearKneel = 14,
      LeftSideKneel = 15,
      RightSideKneel = 16,
      Inactive = 17,
      Unavailable = 18
    }

    /// <summary>
    /// Holds the same codes as SuspensionModeReq, but as a separate type used for byte 2.
    /// </summary>
    public enum SuspensionModeStatus : int
    {
      LevelNotSpecified = 0,
      RideHeight = 1,
      LowRide = 2,
      OverRaise = 3,
      PresetLevel = 4,
      Custom = 5,
      UpperLevel = 6,
      LowerLevel = 7,
      Stop = 8,
      Raising = 9,
      Lowering = 10,
      HeightCal = 11,
      ShippingLevel = 12,
      FrontKneel = 13,
      RearKneel = 14,
      LeftSideKneel = 15,
      RightSideKneel = 16,
      Inactive = 17,
      Unavailable = 18
    }

    public SystemMode SysMode { get; set; }
    public SuspensionModeReq SuspModeReq { get; set; }
    public SuspensionModeStatus SuspModeStatus { get; set; }
    public float BatteryVoltage { get; set; }
    public float VehicleSpeed { get; set; }
    public float EngineRPM { get; set; }

    private StatusMessage()
    {

    }

    public static StatusMessage Create(byte[] data)
    {
      StatusMessage result = new StatusMessage();

      result.SysMode = (SystemMode)(data[0]);
      result.SuspModeReq = (SuspensionModeReq)(data[1]);
      result.SuspModeStatus = (SuspensionModeStatus)(data[2]);

      // Battery voltage is 0.2 per bit, so 120 gives 24.
      if (data[3] != 0xFE && data[3] != 0xFF)
      {
        result.BatteryVoltage = data[3] * 0.2f;
      }
      else
      {
        result.BatteryVoltage = data[3];
      }

      // Vehicle speed is 0.5 per bit, so 100 gives 50.
      if (data[4] != 0xFE && data[4] != 0xFF)
      {
        result.VehicleSpeed = data[4] * 0.5f;
      }
      else
      {
        result.VehicleSpeed = data[4];
      }
      // Engine speed is 20 per bit, computed as an integer multiply, so 75 gives 1500 and the
      // largest scaled value is 253 × 20 = 5060.
      if (data[5] != 0xFE && data[5] != 0xFF)
      {
        result.EngineRPM = data[5] * 20;
      }
      else
      {
        result.EngineRPM = data[5];
      }

      return result;
    }
  }
}

/*
 * Decodes four bellow pressures from consecutive little-endian 16-bit pairs of an 8-byte payload:
 * front left and right in bytes 0 to 3, rear left and right in bytes 4 to 7.
 */
namespace PRIVIVAN.SeldeNo.Controllers.Bus.Messages
{
  public class AirSuspensionControl4Message
  {
    public const int PGN_Standard = 0x00FE58;
    public const int PGN_Center   = 0x00FF06;

    public float FrontBellowPressureLeftAxle  { get; set; }
    public float FrontBellowPressureRightAxle { get; set; }
    public float RearBellowPressureLeftAxle   { get; set; }
    public float RearBellowPressureRightAxle  { get; set; }

    private AirSuspensionControl4Message()
    {

    }

    public static AirSuspensionControl4Message Create(byte[] data)
    {
      // Each pair is scaled by 0.1 with no offset; for example, bytes 0x10 and 0x27 give 10000,
      // which reads as 1000.
      return new AirSuspensionControl4Message()
      {
        RearBellowPressureLeftAxle = (data[5] << 8 | data[4]) * 0.1f,
        RearBellowPressureRightAxle = (data[7] << 8 | data[6]) * 0.1f,
        FrontBellowPressureLeftAxle = (data[1] << 8 | data[0]) * 0.1f,
        FrontBellowPressureRightAxle = (data[3] << 8 | data[2]) * 0.1f
      };
    }
  }
}

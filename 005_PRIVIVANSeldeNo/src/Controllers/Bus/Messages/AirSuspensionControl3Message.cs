/*
 * Decodes four relative axle levels (front and rear, left and right) from consecutive
 * little-endian 16-bit pairs of an 8-byte payload.
 */
namespace PRIVIVAN.SeldeNo.Controllers.Bus.Messages
{
  public class AirSuspensionControl3Message
  {
    public const int PGN_Standard = 0x00FE59;
    public const int PGN_Center   = 0x00FF05;

    public float FrontRelativeLevelAxleLeft  { get; set; }
    public float FrontRelativeLevelAxleRight { get; set; }
    public float RearRelativeLevelAxleLeft   { get; set; }
    public float RearRelativeLevelAxleRight  { get; set; }

    private AirSuspensionControl3Message()
    {

    }

    public static AirSuspensionControl3Message Create(byte[] data)
    {
      AirSuspensionControl3Message result = new AirSuspensionControl3Message();
      const float Offset                  = 3200;

      // Each raw value is scaled by 0.1 and then 3200 is subtracted, so 32000 reads as 0 and 0
      // reads as -3200.
      result.FrontRelativeLevelAxleLeft  = (data[1] << 8 | data[0]) * 0.1f - Offset;
      result.FrontRelativeLevelAxleRight = (data[3] << 8 | data[2]) * 0.1f - Offset;
      result.RearRelativeLevelAxleLeft   = (data[5] << 8 | data[4]) * 0.1f - Offset;
      result.RearRelativeLevelAxleRight  = (data[7] << 8 | data[6]) * 0.1f - Offset;

      return result;
    }
  }
}

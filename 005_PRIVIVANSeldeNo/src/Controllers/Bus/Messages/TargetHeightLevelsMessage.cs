/*
 * Decodes left and right height targets and bump-stop heights from four little-endian 16-bit
 * pairs.
 */
namespace PRIVIVAN.SeldeNo.Controllers.Bus.Messages
{
  public class TargetHeightLevelsMessage
  {
    public const int PGN = 0xFF03;

    public float LeftHeightTarget { get; set; }
    public float RightHeightTarget { get; set; }
    public float LeftBumpStopHeight { get; set; }
    public float RightBumpStopHeight { get; set; }

    private TargetHeightLevelsMessage()
    {

    }

    public static TargetHeightLevelsMessage Create(byte[] data)
    {
      // Targets use 1/16 per bit with no offset, so 160 gives 10; bump stops use 0.1 per bit minus
      // 3200, so 32000 gives 0.
      return new TargetHeightLevelsMessage()
      {
        LeftHeightTarget = (data[1] << 8 | data[0]) * 0.0625f,
        RightHeightTarget = (data[3] << 8 | data[2]) * 0.0625f,
        LeftBumpStopHeight = (data[5] << 8 | data[4]) * 0.1f - 3200,
        RightBumpStopHeight = (data[7] << 8 | data[6]) * 0.1f - 3200
      };
    }
  }
}

/*
 * Decodes five one-byte target heights from bytes 1 to 5 and a velocity limit from bytes 6 and 7,
 * the same layout SSCfgHTargMessage reads; byte 0 is ignored.
 */
namespace PRIVIVAN.SeldeNo.Controllers.Bus.Messages
{
  public class TargetHeightConfigMessage
  {
    public const int PGN = 0xFF04;

    public float KneelTargetHeight { get; set; }
    public float LowRideTargetHeight { get; set; }
    public float NormalRideTargetHeight { get; set; }
    public float HighRideTargetHeight { get; set; }
    public float CustomerLevelTargetHeight { get; set; }
    public double VelocityRateLimit { get; set; }

    private TargetHeightConfigMessage()
    {

    }

    public static TargetHeightConfigMessage Create(byte[] data)
    {
      // The velocity limit is a little-endian count of 0.0001 units, so bytes 0x10 and 0x27 give
      // 10000, roughly 1.0.
      return new TargetHeightConfigMessage()
      {
        KneelTargetHeight = data[1],
        LowRideTargetHeight = data[2],
        NormalRideTargetHeight = data[3],
        HighRideTargetHeight = data[4],
        CustomerLevelTargetHeight = data[5],
        VelocityRateLimit = ((data[7] << 8 | data[6]) * 0.0001)
      };
    }
  }
}

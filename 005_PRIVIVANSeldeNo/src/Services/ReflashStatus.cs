namespace PRIVIVAN.SeldeNo.Services
{
  /// <summary>
  /// What IReflashService.Status reports: the state of a flash and its text.
  /// </summary>
  public class ReflashStatus
  {
    public ReflashState State { get; set; }
    public string Message { get; set; }
  }
}

/*
 * Carries link traffic as the raw byte array returned by DeviceData.
 */
namespace PRIVIVAN.AlbeRix.ComLinks {
    public interface IComLinkData {
        byte[] DeviceData { get; }
    }
}

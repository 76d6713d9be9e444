/*
 * Byte status codes; 2 and 3 are not defined, so casting those bytes yields unnamed values.
 */
namespace PRIVIVAN.AlbeRix.ComEngine.J1939 {
    public enum MemoryAccessStatus : byte {
        Proceed = 0,
        Busy = 1,
        OperationCompleted = 4,
        OperationFailed = 5,
    }
}

/*
 * Command codes 0 to 7 for memory access; because the underlying type is byte, each value fits one
 * data byte with a cast.
 */
namespace PRIVIVAN.AlbeRix.ComEngine.J1939 {
    public enum MemoryAccessCommand : byte {
        Erase = 0x00,
        Read = 0x01,
        Write = 0x02,
        StatusRequest = 0x03,
        OperationCompleted = 0x04,
        OperationFailed = 0x05,
        BootLoad = 0x06,
        EDCPGeneration = 0x07
    }
}

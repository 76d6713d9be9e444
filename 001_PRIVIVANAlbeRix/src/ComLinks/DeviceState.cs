/*
 * States of a device link, Connecting through Disconnected, plus Error, numbered 0 to 4.
 */
namespace PRIVIVAN.AlbeRix.ComLinks {
    public enum DeviceState {
        Connecting = 0,
        Connected = 1,
        Disconnecting = 2,
        Disconnected = 3,
        Error = 4
    }
}

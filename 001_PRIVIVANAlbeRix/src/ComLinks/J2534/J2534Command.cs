/*
 * StartMsgFilter is the only J2534 link command and has the implicit value 0.
 */
namespace PRIVIVAN.AlbeRix.ComLinks.J2534 {
    public enum J2534Command {
        StartMsgFilter
    }
}

/*
 * Byte codes 0 to 3 naming a security entity: long seed, long key, session key or certificate.
 */
namespace PRIVIVAN.AlbeRix.ComEngine.J1939 {
    public enum SecurityEntityType : byte {
        LongSeed = 0,
        LongKey = 1,
        SessionKey = 2,
        Certificate = 3
    }
}

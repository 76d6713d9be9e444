/*
 * Two views of the same J1939 parameter group numbers: PgnLong holds full PGN values, while
 * PgnShort holds only the single byte that PgnLong values have above their low byte.
 */
namespace PRIVIVAN.AlbeRix.ComEngine.J1939 {
    public enum PgnLong : int {
        Request=59904,
        AddressClaimed=60928,
        TP_CM=60416,
        TP_DT=60160,
        SoftwareIdentification=65242,
        ComponentIdentification=65259,
        EcuIdentification=64965,
        Acknowledgment=59392,
        StopStartBroadcast=57088,
        MemoryAccessRequest=55552,
        MemoryAccessResponse=55296,
        BinaryDataTransfer=55040,
        DataSecurity=54272,
        ActiveDTC=65226,
        PrevActiveDTC=65227,
        ClearPrevActiveDTC=65228
    }

    /// <summary>
    /// Each member equals its PgnLong namesake shifted right by 8, e.g. Request 0xEA &lt;&lt; 8 =
    /// 0xEA00 = 59904. PgnLong values with a non-zero low byte, such as 65242 = 0xFEDA, have no
    /// entry here.
    /// </summary>
    public enum PgnShort : int {
        Request=0xEA,
        AddressClaimed=0xEE,
        TP_CM=0xEC,
        TP_DT=0xEB,
        Acknowledgment=0xE8,
        StopStartBroadcast=0xDF,
        MemoryAccessRequest=0xD9,
        MemoryAccessResponse=0xD8,
        BinaryDataTransfer=0xD7,
        DataSecurity=0xD4,
    }
}

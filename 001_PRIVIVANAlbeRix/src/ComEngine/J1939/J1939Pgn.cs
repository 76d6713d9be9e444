namespace PRIVIVAN.AlbeRix.ComEngine.J1939 {
    /// <summary>
    /// J1939 parameter group numbers by their standard names.
    /// </summary>
    public enum J1939Pgn : int {
        DM1_ACTIVE_DIAGNOSTIC_TROUBLE_CODES = PgnLong.ActiveDTC,
        DM2_PREVIOUSLY_ACTIVE_DIAGNOSTIC_TROUBLE_CODES = PgnLong.PrevActiveDTC
    }
}

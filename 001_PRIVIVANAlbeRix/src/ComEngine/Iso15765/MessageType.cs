namespace PRIVIVAN.AlbeRix.ComEngine.Iso15765 {
    public enum MessageType
    {
        // Applies to 'normal' PDU Format
        Diagnostics = 0,    // Data is a point-to-point Protocol Data Unit (PDU) that may be addressed to any device
        RemoteDiagnostics = 1 // Data is a PDU that may only be addressed to diagnostic tool.
    }
}

namespace PRIVIVAN.AlbeRix.ComEngine.Iso15765 {
    public enum FlowStatus {
        ContinueToSend = 0, // Read to send
        Wait = 1,           // Wait before sending 
        Overflow = 2        // Buffer overflow happened
    }
}

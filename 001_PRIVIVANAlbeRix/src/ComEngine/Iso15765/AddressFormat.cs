namespace PRIVIVAN.AlbeRix.ComEngine.Iso15765 {

    public enum AddressFormat {
        Normal = 0,   // Header + data in first byte
        Extended = 1, // Header + data in second byte. First byte is destination CAN ID
        Mixed = 2     // Header + data in second byte. First byte is address extension
    }
}

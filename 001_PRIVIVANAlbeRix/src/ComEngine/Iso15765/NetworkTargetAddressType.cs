namespace PRIVIVAN.AlbeRix.ComEngine.Iso15765 {
    public enum NetworkTargetAddressType {
        Physical = 0,   // Usually used when communicating with a module
        Functional = 1  // Usually used when sending 'global' commands to multiple modules
    }
}

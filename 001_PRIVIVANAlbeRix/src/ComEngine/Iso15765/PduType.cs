namespace PRIVIVAN.AlbeRix.ComEngine.Iso15765 {
    public enum PduType : byte {
        SingleFrame = 0,       //0000nnnn (0x00 to 0x0F)
        FirstFrame = 1,        //0001nnnn nnnnnnnn (0x10 to 0x1F)
        ConsecutiveFrame = 2,  //0010nnnn (0x20 to 0x2F)
        FlowControl = 3        //0011nnnn (0x30 to 0x3F)
    }
}

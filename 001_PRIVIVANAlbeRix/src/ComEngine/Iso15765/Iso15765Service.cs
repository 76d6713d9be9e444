namespace PRIVIVAN.AlbeRix.ComEngine.Iso15765 {
    public enum Iso15765Service : byte {
        // REQUESTS (Tester -> ECU)
        TesterPresent = 0x3E,                         // Service to keep diag session alive
        StartDiagnosticSession = 0x10,                // Normally used to jump to the bootloader
        ReadFreezeFrameData = 0x12,                   // Diag service.
        ClearDiagnosticInformation = 0x14,            // Diag service.
        ReadDiagnosticTroubleCodesByStatus = 0x18,    // Diag service.
        StopDiagnosticSession = 0x20,                 // Normally used to jump out of the bootloader
        RequestSecuritySeed = 0x27,                   // Get a security seed, used to generate a key that is sent back to allow elevated access
        AccessTimingParameters = 0x83,                // Read or write timing settings
        RequestDownloadService = 0x34,                // Usead before programming to invoke the bootloader
        TransferDataRequest = 0x36,                   // Transfer data service used by the bootloader
        RequestTransferExit = 0x37,                   // Transfer complete used by the bootloader
        StartRoutineByAddress = 0x38,                 // Starts a routine at a specific address
        StartRoutineByLocalId = 0x31,                 // Normally used to jump to the bootloader
        ECUReset = 0x11,                              // Used to reset the ECU
        ReadDataByLocalId = 0x21,                     // Used to read ECU hardware/software info
        ReadMemoryByAddress = 0x23,                   // Used to read memory at a specific address
        ECUID = 0x1A,                                 // Used to read software ID
        WriteDataByLocalId = 0x3B,                    // Program
        NegativeAcknowlege = 0x7F,                    // Sent by tester to indicate a negative response

        // RESPONSES (Tester <- ECU)
        TesterPresentResponse = 0x7E,                         // Response service to keep diag session alive
        StartDiagnosticSessionResponse = 0x50,                // Response to normally used to jump to the bootloader
        ReadFreezeFrameDataResponse = 0x52,                   // Response to reading freeze frames
        ClearDiagnosticInformationResponse = 0x54,            // Response to clear diag codes
        ReadDiagnosticTroubleCodesByStatusResponse = 0x58,    // Response to reading diag codes
        StopDiagnosticSessionResponse = 0x60,                 // Response to exiting diag session. Normally used to jump out of the bootloader
        RequestSecuritySeedResponse = 0x67,                   // Response to requesting a security seed, used to generate a key that is sent back to allow elevated access
        AccessTimingParametersResponse = 0xC3,                // Response to reading or writing timing settings
        RequestDownloadServiceResponse = 0x74,                // Useda before programming to invoke the bootloader
        TransferDataRequestResponse = 0x76,                   // Response to transfer data service used by the bootloader
        RequestTransferExitResponse = 0x77,                   // Response to Transfer complete used by the bootloader
        StartRoutineByAddressResponse = 0x78,                 // Response to starting a routine at a specific address
        StartRoutineByLocalIdResponse = 0x71,                 // Response to normally used to jump to the bootloader
        ECUResetResponse = 0x51,                              // Response tos used to reset the ECU
        ReadDataByLocalIdResponse = 0x61,                     // Response to used to read ECU hardware/software info
        ECUIDResponse = 0x5A,                                 // Response tos used to read software ID
        WriteDataByLocalIdResponse = 0x7B,                    // Response to Program
    }
}

-- SeldelioApp.db: the application database read by PRIVIVAN.AlbeRix AppData (001 Data/AppDatabase)
-- and SeldelioAppData. The build runs it through sqlite3 (PRIVIVAN.SeldeNo.csproj, target
-- BuildAppDatabase) into $(OutDir)SeldelioApp.db.
--
-- Discovery: Controller (001 Controllers/Controller.cs) runs each EcuDiscovery.DiscoveryExpression
-- (a C# method body over the raw packet "byte[] data": data[0] priority/DP, data[1] PF, data[2] PS,
-- data[3] source address, data[4..] payload) on every received packet. The same packets keep a found
-- controller alive (MonitorDisconnect: silent for 3000 ms = gone). What the DemoServer's apps
-- (006 src/DemoAppXml/Apps/*.xml and the code-defined IxveNoServerCTIS, Apps/DemoAppCTIS.cs) send:
--   CTIS (Ecu 0), 0x33 / 0x99: StatusMessage_1 0xFF00 whose ECU id (high nibble of payload byte 6)
--     is a known configuration 0, 1, 2, 4, 6 or 7. Sent every 500 ms by CTIS_4_Channel (0x33, id 0),
--     CTIS_AG_4_Channel (0x33, id 1), CTIS_6_Channel (0x33 id 6, 0x99 id 2), CTIS_8_Channel (0x33 id 7,
--     0x99 id 4), the front 0x99 (id 2) of CTIS_6_Channel_Unknown and CTIS_6_Channel_Bootloader,
--     BUS_CTIS (0x33, id 0); every 100 ms by IxveNoServerCTIS (0x33 id 6, 0x99 id 4).
--   UnknownId (Ecu 2), 0x33 / 0x99: StatusMessage_1 0xFF00 with any other ECU id (incorrect ID
--     resistor). Sent every 500 ms by the rear 0x33 (id 3) of CTIS_6_Channel_Unknown.
--   Bus (Ecu 1), 0x2F front / 0x16 center / 0x15 rear: ModeStatus 0xFF07. Sent every 1000 ms by
--     BUS_2_Controller (0x2F, 0x15), BUS_3_Controller (0x2F, 0x16, 0x15), BUS_CTIS (0x2F, 0x15).
--   Bootloader (Ecu 3), 0x33 / 0x99: bootloader heartbeat 0xFFFE. Sent every 1000 ms by Bootloader
--     (0x33) and the rear 0x33 of CTIS_6_Channel_Bootloader.
-- Ecu Id 0 (CTIS) and 1 (Bus) are the ECU ids of 005 Data/DataItemDb.cs.

-- Columns as AppData's SQL and the descriptor Create methods read them (DBField.Get unboxes:
-- INTEGER gives Int64, INT Int32, BOOLEAN Boolean). Category, Customer and Database are read by
-- EcuDescriptor.Create and used by nothing.
CREATE TABLE Ecu (
    Id INTEGER PRIMARY KEY,
    Name TEXT,
    Description TEXT,
    Category TEXT,
    ControllerDataType TEXT,
    ComEngineId INT,
    ComEngineConfig INT,
    ComEngineShared BOOLEAN,
    AutoDiscover BOOLEAN,
    Customer INT,
    Database TEXT,
    MonitorDisconnect BOOLEAN
);

-- Ecu.ComEngineConfig selects both the ComEngine row and the rows of its ConfigTable.
CREATE TABLE ComEngine (
    Id INTEGER PRIMARY KEY,
    Name TEXT,
    ConfigTable TEXT,
    EngineDataType TEXT
);

CREATE TABLE J1939EngineConfig (
    Id INTEGER,
    ParameterId INTEGER,
    ParameterValue TEXT
);

-- Queried by EcuIndex, mapped from EcuId: both hold the Ecu's Id.
CREATE TABLE EcuDiscovery (
    Id INTEGER PRIMARY KEY,
    EcuIndex INTEGER,
    EcuId INTEGER,
    RequestExpression TEXT,
    DiscoveryExpression TEXT,
    ControllerDescription TEXT,
    Param1 INT,
    Param2 INT,
    Param3 TEXT
);

CREATE TABLE Parameters (
    Id INTEGER PRIMARY KEY,
    ParameterName TEXT,
    ParameterType TEXT
);

-- Queried by EcuId; EcuConfig.Create reads the Ecu's Id from "EcudId".
CREATE TABLE EcuConfig (
    EcuId INTEGER,
    EcudId INTEGER,
    ParameterId INTEGER,
    ParameterValue TEXT
);

INSERT INTO Ecu (Id, Name, Description, ControllerDataType, ComEngineId, ComEngineConfig, ComEngineShared, AutoDiscover, MonitorDisconnect) VALUES
    (0, 'CTIS', 'Tire pressure controller', 'PRIVIVAN.SeldeNo.Controllers.CTIS.CTISController, PRIVIVAN.SeldeNo', 1, 1, 1, 1, 1),
    (1, 'Bus', 'Suspension controller', 'PRIVIVAN.SeldeNo.Controllers.Bus.BusController, PRIVIVAN.SeldeNo', 1, 1, 1, 1, 1),
    (2, 'UnknownId', 'Tire pressure controller with an incorrect ID resistor', 'PRIVIVAN.SeldeNo.Controllers.UnknownId.UnknownIdController, PRIVIVAN.SeldeNo', 1, 1, 1, 1, 1),
    (3, 'Bootloader', 'Controller in its bootloader', 'PRIVIVAN.SeldeNo.Controllers.Bootloader.BootloaderController, PRIVIVAN.SeldeNo', 1, 1, 1, 1, 1);

INSERT INTO ComEngine (Id, Name, ConfigTable, EngineDataType) VALUES
    (1, 'J1939', 'J1939EngineConfig', 'PRIVIVAN.AlbeRix.ComEngine.J1939.J1939Engine, PRIVIVAN.AlbeRix');

INSERT INTO Parameters (Id, ParameterName, ParameterType) VALUES
    (1, 'DestinationAddress', 'System.Byte'),
    (2, 'SourceAddress', 'System.Byte'),
    (3, 'J1939AddressClaimName', 'System.Byte[]');

-- The tool's J1939 NAME for its address claim.
INSERT INTO J1939EngineConfig (Id, ParameterId, ParameterValue) VALUES
    (1, 3, '0,0,0,0,0,0,0,0');

-- Each controller talks to the address of the location it was found at ($param1) from the tool's
-- address 0xF9 (249).
INSERT INTO EcuConfig (EcuId, EcudId, ParameterId, ParameterValue) VALUES
    (0, 0, 1, '$param1'),
    (0, 0, 2, '249'),
    (1, 1, 1, '$param1'),
    (1, 1, 2, '249'),
    (2, 2, 1, '$param1'),
    (2, 2, 2, '249'),
    (3, 3, 1, '$param1'),
    (3, 3, 2, '249');

INSERT INTO EcuDiscovery (Id, EcuIndex, EcuId, DiscoveryExpression, ControllerDescription, Param1) VALUES
    (1, 0, 0, 'return data.Length > 10 && data[1] == 0xFF && data[2] == 0x00 && data[3] == 0x33 && (data[10] >> 4) < 8 && (data[10] >> 4) != 3 && (data[10] >> 4) != 5', 'Tire pressure controller at 0x33', 51),
    (2, 0, 0, 'return data.Length > 10 && data[1] == 0xFF && data[2] == 0x00 && data[3] == 0x99 && (data[10] >> 4) < 8 && (data[10] >> 4) != 3 && (data[10] >> 4) != 5', 'Tire pressure controller at 0x99', 153),
    (3, 1, 1, 'return data[1] == 0xFF && data[2] == 0x07 && data[3] == 0x2F', 'Suspension controller front at 0x2F', 47),
    (4, 1, 1, 'return data[1] == 0xFF && data[2] == 0x07 && data[3] == 0x16', 'Suspension controller center at 0x16', 22),
    (5, 1, 1, 'return data[1] == 0xFF && data[2] == 0x07 && data[3] == 0x15', 'Suspension controller rear at 0x15', 21),
    (6, 2, 2, 'return data.Length > 10 && data[1] == 0xFF && data[2] == 0x00 && data[3] == 0x33 && ((data[10] >> 4) >= 8 || (data[10] >> 4) == 3 || (data[10] >> 4) == 5)', 'Incorrect ID resistor at 0x33', 51),
    (7, 2, 2, 'return data.Length > 10 && data[1] == 0xFF && data[2] == 0x00 && data[3] == 0x99 && ((data[10] >> 4) >= 8 || (data[10] >> 4) == 3 || (data[10] >> 4) == 5)', 'Incorrect ID resistor at 0x99', 153),
    (8, 3, 3, 'return data[1] == 0xFF && data[2] == 0xFE && data[3] == 0x33', 'Bootloader at 0x33', 51),
    (9, 3, 3, 'return data[1] == 0xFF && data[2] == 0xFE && data[3] == 0x99', 'Bootloader at 0x99', 153);

-- Tables of the database stand-in (see stubs/EnterpriseLibrary.Data): the columns the services
-- read and write. Columns that are tinyint or smallint in SQL Server (ti, si) keep their ranges.

CREATE TABLE Box
(
    BoxID INTEGER PRIMARY KEY,
    CommAddressValue TEXT,
    SystemInstalled TEXT
);

CREATE TABLE MessageHistory
(
    BoxID INTEGER NOT NULL,
    OriginDateTime DATETIME,
    DateTimeReceived DATETIME,
    CommMode TEXT,
    BoxMsgInTypeId INTEGER CHECK (BoxMsgInTypeId BETWEEN 0 AND 255),
    BoxProtocolTypeName TEXT,
    CommInfo1 TEXT,
    CommInfo2 INTEGER CHECK (CommInfo2 BETWEEN -32768 AND 32767),
    ValidGps INTEGER CHECK (ValidGps BETWEEN 0 AND 255),
    Latitude REAL,
    Longitude REAL,
    Speed INTEGER CHECK (Speed BETWEEN 0 AND 255),
    Heading INTEGER CHECK (Heading BETWEEN -32768 AND 32767),
    SensorMask TEXT,
    CustomProp TEXT,
    SequenceNum INTEGER,
    IsArmed INTEGER,
    Priority INTEGER CHECK (Priority BETWEEN 0 AND 255),
    TransMode TEXT,
    Cntlr_ID TEXT,
    Cntlr_Type TEXT,
    Comm_mode TEXT,
    GateWayID TEXT,
    Alarm_Lvl TEXT,
    Cntlr_Mode TEXT,
    Supvsr_State TEXT,
    Load_State TEXT,
    DataIn TEXT,
    AlarmTime TEXT,
    IsAlarm INTEGER,
    AlarmDet TEXT,
    S1_Available TEXT,
    S2_Available TEXT,
    Return_Delay_inprogress TEXT,
    SentDateTime DATETIME,
    IgnitionStatus INTEGER,
    OdoMeterReading INTEGER
);

CREATE TABLE IgnoredPackets
(
    DataPacket TEXT,
    Reason TEXT,
    RecDateTime DATETIME,
    CommInfo1 TEXT,
    CommInfo2 TEXT,
    CommMode TEXT
);

CREATE TABLE CommandSent
(
    BoxID INTEGER NOT NULL,
    SentDateTime DATETIME,
    UserId INTEGER,
    Priority INTEGER,
    BoxMsgOutCmdTypeId INTEGER,
    CommInfo1 TEXT,
    CommInfo2 TEXT,
    CustomProp TEXT,
    SequenceNum INTEGER,
    Scheduled INTEGER,
    Ack INTEGER
);

CREATE TABLE OTAProgress
(
    BoxID INTEGER PRIMARY KEY,
    OTASeqNoLastpdated INTEGER
);

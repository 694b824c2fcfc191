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

-- The notification service's tables. Channel: 0 email, 1 SMS, 2 push, 3 driver push.
CREATE TABLE Notification
(
    MessageInID INTEGER PRIMARY KEY,
    userID INTEGER,
    Channel INTEGER,
    MessageTemplate TEXT,
    Email TEXT,
    MobileNo TEXT,
    SMSsettings TEXT,
    DisplayName TEXT,
    FleetName TEXT,
    VehicleDescription TEXT,
    MessageDetails TEXT,
    Subjectsufix TEXT,
    Location TEXT,
    Speed TEXT,
    Title TEXT,
    DevRegID TEXT,
    DevOS TEXT,
    IsSent INTEGER,
    Error TEXT
);

CREATE TABLE ServiceNotification
(
    UserId INTEGER,
    DisplayName TEXT,
    Email TEXT,
    Subject TEXT,
    Notifications TEXT,
    IsSent INTEGER
);

CREATE TABLE NotificationSettings
(
    SettingID INTEGER PRIMARY KEY,
    ServiceUrlName TEXT,
    UnameKey TEXT,
    Unamevalue TEXT,
    PasswordKey TEXT,
    PasswordValue TEXT,
    SenderKey TEXT,
    SenderValue TEXT,
    DestinationKey TEXT,
    MessageKey TEXT
);

CREATE TABLE Organisation
(
    OrgName TEXT,
    LicenceExpiryDate DATE,
    AdminEmail TEXT,
    OrgNotificationList TEXT
);

-- A vehicle (or, with no VehId, a driver) whose documents expire: an email to
-- VehNotificationList and an SMS to MobileNo, each sent once.
CREATE TABLE VehicleExpiry
(
    VehId INTEGER,
    VehExpiryList TEXT,
    VehNotificationList TEXT,
    MobileNo TEXT,
    DisplayName TEXT,
    MessageTemplate TEXT,
    SMSsettings TEXT,
    IsEmailSent INTEGER,
    IsSMSSent INTEGER
);

CREATE TABLE VehicleSMSStatus
(
    VehicleSMSStatus TEXT,
    VehNotificationList TEXT,
    SMSsub TEXT
);

-- A student's RFID punch on a vehicle: SMS, email and push to the parents.
CREATE TABLE RFIDPunch
(
    VehId INTEGER,
    MsgType TEXT,
    MessageTemplate TEXT,
    MobileNo TEXT,
    DisplayName TEXT,
    SMSsettings TEXT,
    VehNotificationList TEXT,
    SMSsub TEXT,
    IntDevOS INTEGER,
    IsPending INTEGER DEFAULT 1,
    PushMessage TEXT
);

CREATE TABLE VehicleReportingStatus
(
    Displayname TEXT,
    Email TEXT,
    VehicleStatus TEXT
);

CREATE TABLE SMSBasedQuery
(
    SMSBasedQueryID INTEGER PRIMARY KEY,
    MessageInID INTEGER,
    userID INTEGER,
    MobileNo TEXT,
    DisplayName TEXT,
    FleetName TEXT,
    MessageTemplate TEXT,
    SMSsettings TEXT,
    IsSent INTEGER,
    Error TEXT
);

CREATE TABLE AlarmPushNotification
(
    AlarmId INTEGER PRIMARY KEY,
    IsPushSent INTEGER
);

-- The SMS provider: the gateways stand-in (stubs/Gateways) on this machine.
INSERT INTO NotificationSettings VALUES (1, 'http://127.0.0.1:8090/sms', 'username', 'rennedor', 'password', 'local', 'source', 'RNDR', 'destination', 'message');
INSERT INTO NotificationSettings VALUES (2, 'http://127.0.0.1:8090/sms', 'username', 'rennedor', 'password', 'local', 'source', 'RNDR', 'destination', 'message');

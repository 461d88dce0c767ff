-- Cache database of the VN server (-dbnvn, default VNSrv.svd), version 4.06.
-- The blank database <name>.001 that the program copies on first start is made from this file.
-- Flags are INTEGER 0/1. Ids of export jobs, export job items and time configurations are LSM's.

CREATE TABLE Admin (
    PName                   TEXT NOT NULL PRIMARY KEY,
    PVal                    TEXT
);

INSERT INTO Admin (PName, PVal) VALUES ('DBVersion', '4.06');

-- The devices of every locking system, as LSM has them.
CREATE TABLE Devices (
    LockingSystemId         INTEGER NOT NULL,
    LockingSystemExtension  INTEGER NOT NULL,
    Id                      INTEGER NOT NULL,
    Type                    INTEGER NOT NULL, -- DeviceType
    State                   INTEGER NOT NULL, -- DeviceState
    Phi                     INTEGER NOT NULL,
    PhiExtension            INTEGER NOT NULL,
    Dataset                 INTEGER NOT NULL,
    IsGateway               INTEGER NOT NULL,
    ProfileRelease          INTEGER NOT NULL,
    IsWriteToAx             INTEGER NOT NULL
);

CREATE INDEX IX_Devices_Phi ON Devices (Phi, PhiExtension);
CREATE INDEX IX_Devices_Id ON Devices (LockingSystemId, LockingSystemExtension, Id);

-- Export jobs and their items taken from LSM.
CREATE TABLE ExportJobs (
    Id                      INTEGER PRIMARY KEY,
    LockingSystemId         INTEGER NOT NULL,
    LockingSystemExtension  INTEGER NOT NULL,
    GatewayPhi              INTEGER NOT NULL,
    IssueDateTime           DATETIME,
    DueDate                 DATETIME,
    ExpiryDate              DATETIME,
    ExpiryWarningDate       DATETIME,
    ProfileRelease          INTEGER NOT NULL,
    CheckOnly               INTEGER NOT NULL,
    State                   INTEGER NOT NULL
);

-- ChangeRequestItemId: the direct change request item the item went into (its order id is the item's Id).
CREATE TABLE ExportJobItems (
    Id                      INTEGER PRIMARY KEY,
    ExportJobId             INTEGER NOT NULL,
    LockId                  INTEGER NOT NULL,
    CredentialId            INTEGER NOT NULL,
    TransportCredentialId   INTEGER NOT NULL,
    TransportType           INTEGER NOT NULL, -- ExportJobItemTransportType
    CredentialGeneration    INTEGER NOT NULL,
    Action                  INTEGER NOT NULL, -- Reset 0, Set 1, Deactivate 2
    LockPriority            INTEGER NOT NULL,
    State                   INTEGER NOT NULL,
    Cancel                  INTEGER NOT NULL,
    IsPrepared              INTEGER NOT NULL DEFAULT 0,
    ChangeRequestItemId     INTEGER
);

CREATE INDEX IX_ExportJobItems_ExportJobId ON ExportJobItems (ExportJobId);
CREATE INDEX IX_ExportJobItems_ChangeRequestItemId ON ExportJobItems (ChangeRequestItemId);

-- One item per gateway, credential and action; a set item links to the reset item of the same gateway and credential.
CREATE TABLE DirectChangeRequestItems (
    Id                      INTEGER PRIMARY KEY AUTOINCREMENT,
    ExportJobId             INTEGER NOT NULL,
    GatewayPhi              INTEGER NOT NULL,
    LockingSystemId         INTEGER NOT NULL,
    LockingSystemExtension  INTEGER NOT NULL,
    CredentialId            INTEGER NOT NULL,
    CredentialPhi           INTEGER NOT NULL,
    CredentialPhiExtension  INTEGER NOT NULL,
    CredentialDataset       INTEGER NOT NULL,
    Action                  INTEGER NOT NULL,
    IsImmediate             INTEGER NOT NULL,
    LinkedChangeRequestItemId INTEGER,
    HasCredentialMessages   INTEGER NOT NULL DEFAULT 0,
    IsAcknowledged          INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE CredentialTimeConfigurations (
    Id                      INTEGER PRIMARY KEY,
    LockingSystemId         INTEGER NOT NULL,
    LockingSystemExtension  INTEGER NOT NULL,
    CredentialId            INTEGER NOT NULL,
    G1CredentialId          INTEGER NOT NULL,
    TimezoneGroupG1         INTEGER NOT NULL,
    TimezoneGroupG2         INTEGER NOT NULL,
    ValidFrom               DATETIME,
    ValidTo                 DATETIME,
    ExpirationDeltaHours    INTEGER NOT NULL,
    HasCredentialMessages   INTEGER NOT NULL DEFAULT 0,
    IsAcknowledged          INTEGER NOT NULL DEFAULT 0
);

-- Credential messages built for a gateway; CredentialDataListItemId is set once the gateway holds the message.
CREATE TABLE CredentialMessages (
    Id                      INTEGER PRIMARY KEY AUTOINCREMENT,
    GatewayPhi              INTEGER NOT NULL,
    ChangeRequestId         INTEGER,
    TimeConfigurationId     INTEGER,
    CredentialId            INTEGER NOT NULL,
    Contents                TEXT NOT NULL,
    SequenceNumber          INTEGER NOT NULL,
    CredentialDataListItemId INTEGER
);

CREATE INDEX IX_CredentialMessages_GatewayPhi ON CredentialMessages (GatewayPhi, CredentialDataListItemId);

-- What each gateway holds in its credential data list.
CREATE TABLE CredentialDataListItems (
    Id                      INTEGER PRIMARY KEY AUTOINCREMENT,
    GatewayPhi              INTEGER NOT NULL,
    Dataset                 INTEGER NOT NULL,
    DeviceClass             INTEGER NOT NULL,
    ListObjectId            INTEGER NOT NULL,
    CredentialId            INTEGER NOT NULL,
    MessageId               INTEGER NOT NULL,
    Offset                  INTEGER NOT NULL,
    Bytes                   INTEGER NOT NULL
);

-- The last message id handed out per credential.
CREATE TABLE CredentialMessageIds (
    CredentialId            INTEGER PRIMARY KEY,
    LastMessageId           INTEGER NOT NULL
);

-- Update data not yet written to a gateway.
CREATE TABLE PendingGatewayUpdateData (
    GatewayPhi              INTEGER PRIMARY KEY,
    UpdateData              TEXT NOT NULL
);

-- Upstream messages read from gateways; Priority and OpCode are taken from RawData when stored.
CREATE TABLE GatewayUpstreamMessages (
    Id                      INTEGER PRIMARY KEY AUTOINCREMENT,
    GatewayPhi              INTEGER NOT NULL,
    MessageIndex            INTEGER NOT NULL,
    CredentialId            INTEGER NOT NULL,
    LockId                  INTEGER NOT NULL,
    RawData                 TEXT NOT NULL,
    Priority                INTEGER NOT NULL,
    OpCode                  INTEGER NOT NULL,
    ReceivedAt              DATETIME NOT NULL
);

-- Log tables, copied by the cache database conversion: plain columns only.
CREATE TABLE x_VN_Buffer_Log (
    GatewayPhi              INTEGER,
    UpdateData              TEXT,
    LoggedAt                TEXT
);

CREATE TABLE x_VN_TD_Messages_Log (
    GatewayPhi              INTEGER,
    MessageIndex            INTEGER,
    CredentialId            INTEGER,
    LockId                  INTEGER,
    RawData                 TEXT,
    ReceivedAt              TEXT,
    LoggedAt                TEXT
);

CREATE TABLE x_sorted_List_Log (
    GatewayPhi              INTEGER,
    ListObjectId            INTEGER,
    CredentialId            INTEGER,
    MessageId               INTEGER,
    CredentialMessageId     INTEGER,
    ChangeRequestId         INTEGER,
    TimeConfigurationId     INTEGER,
    SequenceNumber          INTEGER,
    Contents                TEXT,
    LoggedAt                TEXT
);

-- Stand-in for the LSM database (the locking system management program's database, held by a database server
-- in the field): the tables LockSysMgrConnector reads and writes, as plain SQLite DDL.
-- LSM puts VN server commands, locking systems, devices, device data, export jobs and time configurations in;
-- the VN server writes back command results, the command log (LSM's feedback log), device data, transmission
-- progress, acknowledgements, deactivated credentials and battery warnings.
-- Enumerations are stored as the integer values of the program's enums (noted beside each column).

-- VN server commands; LSM adds a row and sets Aborted = 1 to abort it.
CREATE TABLE VNServerCommands (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,  -- oldest first
    Code        INTEGER NOT NULL,                   -- Reset 100, Export 101, Synchronize 102, GetVersion 105
    Result      INTEGER NULL,                       -- NULL while pending; OK 10, Error 11, AbortedByUser 12
    Aborted     INTEGER NOT NULL DEFAULT 0,
    IssuedAt    DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- The feedback log of each command, read by the LSM user.
CREATE TABLE VNServerCommandLog (
    Id              INTEGER PRIMARY KEY AUTOINCREMENT,
    CommandId       INTEGER NOT NULL REFERENCES VNServerCommands (Id),
    MessageId       INTEGER NOT NULL,
    MessageTypeCode INTEGER NOT NULL,                -- Error 1, FatalError 2, ActionStart 3, ActionSuccess 4, ActionProgress 5
    NestingLevel    INTEGER NOT NULL,
    Text            TEXT NOT NULL,
    LoggedAt        DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE LockingSystems (
    Id          INTEGER NOT NULL,
    Extension   INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (Id, Extension)
);

-- Locks, credentials and gateways; LSM sets Changed = 1 on a change, the VN server clears it once read.
CREATE TABLE Devices (
    LockingSystemId         INTEGER NOT NULL,
    LockingSystemExtension  INTEGER NOT NULL DEFAULT 0,
    Id                      INTEGER NOT NULL,
    Type                    INTEGER NOT NULL,           -- Lock 1, Transponder 2, Card 3, CardLock 5, Gateway 6, GatewayWithCharger 7
    State                   INTEGER NOT NULL DEFAULT 2, -- Reset 1, Programmed 2, Deactivated 3, Deleted 4
    Phi                     INTEGER NOT NULL,
    PhiExtension            INTEGER NOT NULL DEFAULT 0,
    Dataset                 INTEGER NOT NULL DEFAULT 0,
    ProfileRelease          INTEGER NOT NULL DEFAULT 0,
    Changed                 INTEGER NOT NULL DEFAULT 1,
    PRIMARY KEY (LockingSystemId, LockingSystemExtension, Type, Id)
);

CREATE TABLE DeviceData (
    Phi             INTEGER NOT NULL,
    PhiExtension    INTEGER NOT NULL DEFAULT 0,
    DeviceType      INTEGER NOT NULL,
    Dataset         INTEGER NOT NULL DEFAULT 0,
    Version         INTEGER NOT NULL DEFAULT 0,
    ProgMem         INTEGER NOT NULL DEFAULT 0,
    Data            BLOB NOT NULL,
    PRIMARY KEY (Phi, PhiExtension, DeviceType, Dataset)
);

CREATE TABLE ExportJobs (
    Id                      INTEGER PRIMARY KEY,
    LockingSystemId         INTEGER NOT NULL,
    LockingSystemExtension  INTEGER NOT NULL DEFAULT 0,
    GatewayPhi              INTEGER NOT NULL,
    IssueDateTime           DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    DueDate                 DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    ExpiryDate              DATETIME NOT NULL DEFAULT '2099-12-31 00:00:00',
    ExpiryWarningDate       DATETIME NOT NULL DEFAULT '2099-12-31 00:00:00',
    ProfileRelease          INTEGER NOT NULL DEFAULT 0,
    CheckOnly               INTEGER NOT NULL DEFAULT 0,
    State                   INTEGER NOT NULL DEFAULT 1  -- Initialized 0, Exported 1 (new for the VN server), Fetched 2, Deleted -1
);

-- An item's Id is also the order id the VN server acknowledges for a direct change request.
CREATE TABLE ExportJobItems (
    Id                      INTEGER PRIMARY KEY,
    ExportJobId             INTEGER NOT NULL REFERENCES ExportJobs (Id),
    LockId                  INTEGER NOT NULL,
    CredentialId            INTEGER NOT NULL,
    TransportCredentialId   INTEGER NOT NULL DEFAULT 0,
    TransportType           INTEGER NOT NULL DEFAULT 0, -- Automatic 0, Direct 1, Indirect 2, Immediate 3
    CredentialGeneration    INTEGER NOT NULL DEFAULT 0,
    Action                  INTEGER NOT NULL DEFAULT 1, -- Reset 0, Set 1, Deactivate 2
    LockPriority            INTEGER NOT NULL DEFAULT 0,
    State                   INTEGER NOT NULL DEFAULT 0, -- Exported 0 (new), Accepted 1, DoneByCredential 2, CredentialDeactivated 6
    Cancel                  INTEGER NOT NULL DEFAULT 0
);

-- Credential time configurations; Transferred is set once the VN server reports them acknowledged.
CREATE TABLE TimeConfigurations (
    Id                      INTEGER PRIMARY KEY,
    LockingSystemId         INTEGER NOT NULL,
    LockingSystemExtension  INTEGER NOT NULL DEFAULT 0,
    CredentialId            INTEGER NOT NULL,
    G1CredentialId          INTEGER NOT NULL DEFAULT 0,
    TimezoneGroupG1         INTEGER NOT NULL DEFAULT 0,
    TimezoneGroupG2         INTEGER NOT NULL DEFAULT 0,
    ValidFrom               DATETIME NOT NULL,
    ValidTo                 DATETIME NOT NULL,
    ExpirationDeltaHours    INTEGER NOT NULL DEFAULT -1,
    Transferred             INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE DeactivatedCredentials (
    Id                      INTEGER PRIMARY KEY AUTOINCREMENT,
    LockingSystemId         INTEGER NOT NULL,
    LockingSystemExtension  INTEGER NOT NULL,
    LockId                  INTEGER NOT NULL,
    LockSlaveId             INTEGER NOT NULL,
    CredentialId            INTEGER NOT NULL,
    CredentialIsG1          INTEGER NOT NULL,
    GatewayType             INTEGER NOT NULL,
    ReportedAt              DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE LockBatteryWarnings (
    LockingSystemId         INTEGER NOT NULL,
    LockingSystemExtension  INTEGER NOT NULL,
    LockId                  INTEGER NOT NULL,
    BatteryWarning          INTEGER NOT NULL,
    ReportedAt              DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    PRIMARY KEY (LockingSystemId, LockingSystemExtension, LockId)
);

-- Per export job, the highest credential id transmitted so far and the locks it went to, e.g. "(1,2)".
CREATE TABLE TransmissionProgress (
    ExportJobId             INTEGER PRIMARY KEY,
    HighestCredentialId     INTEGER NOT NULL,
    LockFilter              TEXT NOT NULL,
    ReportedAt              DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

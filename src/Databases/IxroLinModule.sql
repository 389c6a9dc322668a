-- Schema of the local module database (SQLite). Guids are stored as text (BinaryGUID=False).
CREATE TABLE ModuleIdentification (
    GUID UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    ServerAddress TEXT,
    IsPrimaryServer BIT NOT NULL,
    CreationDateTime DATETIME NOT NULL
);
CREATE TABLE ServiceMonitorList (
    ServiceId UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    ModuleGUID UNIQUEIDENTIFIER NOT NULL REFERENCES ModuleIdentification (GUID),
    IsThirdPartySoftware BIT NOT NULL,
    Type TEXT,
    ServiceName TEXT,
    ServiceUrl TEXT,
    ProjectType INTEGER NOT NULL,
    DownCount INTEGER NOT NULL,
    OnlineRespondValue TEXT,
    NeedMonitor BIT NOT NULL,
    LastHeartBeat DATETIME NOT NULL,
    ErrorMessage TEXT,
    CreatedDateTime DATETIME NOT NULL,
    UpdatedDateTIme DATETIME NOT NULL,
    ServiceOfflineThreshold INTEGER NOT NULL,
    SendMessageChannelDetails TEXT,
    IsUsingDefaultSendMessageChannelDetails BIT NOT NULL,
    IsUsingRCMHBAPI BIT NOT NULL,
    JsonPathSyntax TEXT,
    RequiredAuthentication BIT NOT NULL,
    AccessToken TEXT
);
CREATE TABLE ServiceHeartBeatLog (
    RowId UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    ServiceMonitorId UNIQUEIDENTIFIER NOT NULL REFERENCES ServiceMonitorList (ServiceId),
    ServiceName TEXT,
    LastHeartBeat DATETIME NOT NULL,
    CreatedDateTime DATETIME NOT NULL,
    CanConnectToCentralServer BIT NOT NULL,
    IsUpdatedToCentralServer BIT NOT NULL
);
CREATE TABLE ModuleList (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ModuleGUID TEXT,
    ModuleId TEXT,
    ServiceMonitorId UNIQUEIDENTIFIER REFERENCES ServiceMonitorList (ServiceId),
    CurrentRevision INTEGER NOT NULL,
    IsInstalled BIT NOT NULL
);
CREATE TABLE ModuleConfiguration (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ModuleName TEXT,
    ModuleGUID TEXT,
    StartInterval INTEGER NOT NULL,
    RepeatInterval INTEGER NOT NULL,
    IsEnabled BIT NOT NULL
);
CREATE TABLE Misc (
    RowId UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    SettingName TEXT,
    SettingValue TEXT
);
CREATE TABLE SystemSetting (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SettingName TEXT,
    SettingValue TEXT,
    RowId UNIQUEIDENTIFIER NOT NULL
);

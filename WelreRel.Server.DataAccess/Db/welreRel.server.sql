-- Schema and seed of the server database (Db/welreRel.server.db3). The build runs this script
-- through sqlite3 when the database beside a host is absent (WelreRel.Server.DataAccess.targets).
-- One table per typed DataSet table, same names; text columns are TEXT, flags BOOLEAN and dates
-- DATETIME, as the readers in 022 expect. The seed holds the rows the code finds by id or name.
-- ExecutedUpgrScr is 35, so only Scripts/*SKDB.sks numbered above the legacy 33 and 35 run.

CREATE TABLE Devices (
    DeviceID INTEGER PRIMARY KEY AUTOINCREMENT,
    DeviceName TEXT,
    DeviceNativeID TEXT,
    DeviceDescription TEXT,
    DeviceCode TEXT,
    DeviceTypeID INTEGER,
    DeviceModeID INTEGER,
    DeviceGroupID INTEGER,
    DeviceCurrentDeviceStateID INTEGER,
    DeviceDayRule TEXT,
    DeviceParameters TEXT,
    DeviceManualTargetDeviceStateID INTEGER,
    DeviceEnabled BOOLEAN,
    DeviceCurrentDimLevel INTEGER,
    DeviceManualTargetDimLevel INTEGER,
    DeviceStateControllers TEXT
);
CREATE TABLE DeviceActions (
    DeviceActionID INTEGER PRIMARY KEY AUTOINCREMENT,
    DeviceActionName TEXT,
    DeviceActionIndex INTEGER,
    DeviceActionCanBeDeleted BOOLEAN,
    DeviceActionReadOnly BOOLEAN,
    DeviceActionParameters TEXT,
    DeviceActionResultingDeviceStateID INTEGER
);
CREATE TABLE DeviceGroups (
    DeviceGroupID INTEGER PRIMARY KEY AUTOINCREMENT,
    DeviceGroupName TEXT,
    DeviceGroupDescription TEXT,
    DeviceGroupParameters TEXT
);
CREATE TABLE DeviceModes (
    DeviceModeID INTEGER PRIMARY KEY AUTOINCREMENT,
    DeviceModeName TEXT,
    DeviceModeIndex INTEGER
);
CREATE TABLE DevicePowerConsumption (
    DevicePowerConsumptionID INTEGER PRIMARY KEY AUTOINCREMENT,
    DeviceID INTEGER,
    DevicePowerConsumptionTotalKwh DECIMAL,
    DevicePowerConsumptionLastStateID INTEGER,
    DevicePowerConsumptionLastStateTimestamp DATETIME,
    DevicePowerConsumptionLastDimLvl INTEGER,
    DevicePowerConsumptionCalcStartTimestamp DATETIME
);
CREATE TABLE DeviceStates (
    DeviceStateID INTEGER PRIMARY KEY AUTOINCREMENT,
    DeviceStateName TEXT,
    DeviceStateIndex TEXT,
    DeviceStateParameters TEXT
);
CREATE TABLE DeviceTypes (
    DeviceTypeID INTEGER PRIMARY KEY AUTOINCREMENT,
    DeviceTypeName TEXT,
    DeviceTypeManufacturer TEXT,
    DeviceTypeCategory TEXT,
    DeviceTypeProtocol TEXT,
    DeviceTypeModel TEXT,
    DeviceTypeParameters TEXT
);
CREATE TABLE ScheduleModes (
    ScheduleModeID INTEGER PRIMARY KEY AUTOINCREMENT,
    ScheduleModeName TEXT,
    ScheduleModeAbbreviation TEXT,
    ScheduleModeIndex INTEGER,
    ScheduleModeCanBeDeleted BOOLEAN,
    ScheduleModeReadOnly BOOLEAN,
    ScheduleModeActive BOOLEAN,
    ScheduleModeParameters TEXT,
    ScheduleModeEnabled BOOLEAN
);
CREATE TABLE ScheduleModesSchedules (
    ScheduleModeID INTEGER,
    ScheduleID INTEGER,
    PRIMARY KEY (ScheduleModeID, ScheduleID)
);
CREATE TABLE EntityRuleSets (
    EntityRuleSetID INTEGER PRIMARY KEY AUTOINCREMENT,
    EntityRuleSetEntityID INTEGER,
    EntityRuleSetEntityTypeName TEXT,
    EntityRuleSetFallback TEXT,
    EntityRuleSetOperation TEXT,
    EntityRuleSetString TEXT
);
CREATE TABLE Scenarios (
    ScenarioID INTEGER PRIMARY KEY AUTOINCREMENT,
    ScenarioName TEXT,
    ScenarioAbbreviation TEXT,
    ScenarioIndex INTEGER,
    ScenarioCanBeDeleted BOOLEAN,
    ScenarioReadOnly BOOLEAN,
    ScenarioActive BOOLEAN,
    ScenarioParameters TEXT,
    ScenarioNextScenarioType TEXT,
    ScenarioNextScenarioID INTEGER,
    ScenarioEnabled BOOLEAN
);
CREATE TABLE ScenariosDevices (
    ScenarioID INTEGER,
    DeviceID INTEGER,
    DeviceStateID INTEGER,
    DimLevel INTEGER,
    PRIMARY KEY (ScenarioID, DeviceID)
);
CREATE TABLE ScheduledScenarios (
    ScheduledScenarioID INTEGER PRIMARY KEY AUTOINCREMENT,
    ScheduledScenarioScenarioID INTEGER,
    ScheduledScenarioPreviousScenarioID INTEGER,
    ScheduledScenarioNextScenarioID INTEGER,
    ScheduledScenarioStarted DATETIME,
    ScheduledScenarioEnds DATETIME
);
CREATE TABLE Schedules (
    ScheduleID INTEGER PRIMARY KEY AUTOINCREMENT,
    ScheduleName TEXT,
    ScheduleEnabled BOOLEAN,
    ScheduleIsGroupSchedule BOOLEAN,
    ScheduleOwnerDeviceID INTEGER
);
CREATE TABLE ScheduleEntries (
    ScheduleEntryID INTEGER PRIMARY KEY AUTOINCREMENT,
    ScheduleEntryName TEXT,
    ScheduleEntryIndex INTEGER,
    ScheduleEntryTimeTriggered DATETIME,
    ScheduleEntryEnabled BOOLEAN,
    ScheduleEntryParameters TEXT,
    ScheduleID INTEGER,
    DeviceActionID INTEGER
);
CREATE TABLE SchedulesDevices (
    DeviceID INTEGER,
    ScheduleID INTEGER,
    PRIMARY KEY (DeviceID, ScheduleID)
);
CREATE TABLE DataSources (
    DataSourceID INTEGER PRIMARY KEY AUTOINCREMENT,
    DataSourceName TEXT,
    DataSourceDescription TEXT,
    DataSourceGroupID INTEGER,
    DataSourceAddress TEXT,
    DataSourceSourceType TEXT,
    DataSourceTypeName TEXT,
    DataSourceEngineeringUnit TEXT,
    DataSourcePollScheduleValue TEXT,
    DataSourcePollScheduleType TEXT,
    DataSourcePollScheduleRate TEXT,
    DataSourceMinValue TEXT,
    DataSourceMaxValue TEXT,
    DataSourceExpirationLimit TEXT,
    DataSourceStatus TEXT,
    DataSourceLastRun DATETIME,
    DataSourceNextRun DATETIME,
    DataSourceEnabled BOOLEAN,
    DataSourceValueMappings TEXT,
    DataSourceParameters TEXT,
    DataSourceValueMinStorageInterval TEXT,
    DataSourceValueLastStored DATETIME,
    DataSourceValueStorageLimitType TEXT,
    DataSourceValueStorageLimitValue TEXT,
    DataSourceFailureValue TEXT,
    DataSourceEvalMinMax BOOLEAN,
    DataSourceMaxDiffBtwTwoReads DECIMAL,
    DataSourceImpersonate BOOLEAN,
    DataSourceImpersonateDomain TEXT,
    DataSourceImpersonateUser TEXT,
    DataSourceImpersonatePass TEXT,
    DataSourceGraphConfigName TEXT,
    DataSourceGraphConfigDescription TEXT,
    DataSourceGraphConfigMinValue REAL,
    DataSourceGraphConfigMaxValue REAL,
    DataSourceGraphConfigAutoScale BOOLEAN,
    DataSourceGraphConfigLimitType TEXT,
    DataSourceGraphConfigLimitValue TEXT,
    DataSourceValueMappingContent TEXT
);
CREATE TABLE DataSourceGroups (
    DataSourceGroupID INTEGER PRIMARY KEY AUTOINCREMENT,
    DataSourceGroupName TEXT,
    DataSourceGroupDescription TEXT,
    DataSourceGroupParameters TEXT
);
CREATE TABLE DataSourceValues (
    DataSourceValueID INTEGER PRIMARY KEY AUTOINCREMENT,
    DataSourceID INTEGER,
    DataSourceValueString TEXT,
    DataSourceValueStringRaw TEXT,
    DataSourceValueLocalTimestamp DATETIME,
    DataSourceValueTimestamp DATETIME,
    DataSourceValueExpires DATETIME,
    DataSourceValueParameters TEXT,
    DataSourceValueIsFailureValue BOOLEAN,
    DataSourceValueAdditionalInfo TEXT,
    DataSourceValueDebugInfo TEXT
);
CREATE TABLE ScheduledDeviceEvents (
    DeviceEventID INTEGER,
    DeviceEventDate DATETIME,
    DeviceEventCalculationMode TEXT,
    DeviceEventActionID INTEGER,
    DeviceEventDeviceID INTEGER,
    DeviceEventForced BOOLEAN,
    DeviceEventDebugInfo TEXT,
    DeviceEventAutoGenerated BOOLEAN,
    DeviceEventQueuedDate DATETIME,
    DeviceEventSource TEXT,
    DeviceEventCancelled BOOLEAN,
    DeviceEventExecutedDate DATETIME
);
CREATE TABLE EntityLogs (
    EntityLogID INTEGER PRIMARY KEY AUTOINCREMENT,
    EntityLogEntityID INTEGER,
    EntityLogEntityType TEXT,
    EntityLogDate DATETIME,
    EntityLogOperation TEXT,
    EntityLogOperationRelatedID TEXT,
    EntityLogAdditionalInfo TEXT
);
CREATE TABLE SystemSettings (
    SystemSettingID INTEGER PRIMARY KEY AUTOINCREMENT,
    SystemSettingName TEXT,
    SystemSettingDataType TEXT,
    SystemSettingValue TEXT,
    SystemSettingCanBeDeleted BOOLEAN,
    SystemSettingReadOnly BOOLEAN
);
CREATE TABLE SystemStates (
    SystemStateID INTEGER PRIMARY KEY AUTOINCREMENT,
    SystemStateName TEXT,
    SystemStateDataType TEXT,
    SystemStateValue TEXT,
    SystemStateCanBeDeleted BOOLEAN,
    SystemStateReadOnly BOOLEAN
);
CREATE TABLE CalendarDateDefinitions (
    CalendarDateDefinitionID INTEGER PRIMARY KEY AUTOINCREMENT,
    CalendarDateDefinitionName TEXT,
    CalendarDateDefinitionYear INTEGER,
    CalendarDateDefinitionMonth INTEGER,
    CalendarDateDefinitionDay INTEGER,
    CalendarDateDefinitionTypeOfDay TEXT
);
CREATE TABLE EntityPoolStatus (
    EntityName TEXT,
    EntityUpdatedDateTime DATETIME,
    EntityUpdatedTicks INTEGER
);

INSERT INTO DeviceStates (DeviceStateID, DeviceStateName, DeviceStateIndex) VALUES (1, 'Off', '1');
INSERT INTO DeviceStates (DeviceStateID, DeviceStateName, DeviceStateIndex) VALUES (2, 'On', '2');

INSERT INTO DeviceActions (DeviceActionID, DeviceActionName, DeviceActionIndex, DeviceActionCanBeDeleted, DeviceActionReadOnly, DeviceActionResultingDeviceStateID) VALUES (1, 'Turn Off', 1, 0, 1, 1);
INSERT INTO DeviceActions (DeviceActionID, DeviceActionName, DeviceActionIndex, DeviceActionCanBeDeleted, DeviceActionReadOnly, DeviceActionResultingDeviceStateID) VALUES (2, 'Turn On', 2, 0, 1, 2);

INSERT INTO DeviceModes (DeviceModeID, DeviceModeName, DeviceModeIndex) VALUES (1, 'Manual', 1);
INSERT INTO DeviceModes (DeviceModeID, DeviceModeName, DeviceModeIndex) VALUES (2, 'Auto', 2);
INSERT INTO DeviceModes (DeviceModeID, DeviceModeName, DeviceModeIndex) VALUES (3, 'SemiAuto', 3);

-- One type for each protocol and category that DeviceTypeFactory maps to a DeviceTypes class.
INSERT INTO DeviceTypes (DeviceTypeName, DeviceTypeManufacturer, DeviceTypeCategory, DeviceTypeProtocol, DeviceTypeModel) VALUES ('Arctech Code Switch', 'Arctech', 'CodeSwitch', 'Arctech', 'codeswitch');
INSERT INTO DeviceTypes (DeviceTypeName, DeviceTypeManufacturer, DeviceTypeCategory, DeviceTypeProtocol, DeviceTypeModel) VALUES ('Arctech Self Learning Switch', 'Arctech', 'SelfLearningRelay', 'Arctech', 'selflearning-switch');
INSERT INTO DeviceTypes (DeviceTypeName, DeviceTypeManufacturer, DeviceTypeCategory, DeviceTypeProtocol, DeviceTypeModel) VALUES ('Arctech Self Learning Dimmer', 'Arctech', 'SelfLearningDimmer', 'Arctech', 'selflearning-dimmer');
INSERT INTO DeviceTypes (DeviceTypeName, DeviceTypeManufacturer, DeviceTypeCategory, DeviceTypeProtocol, DeviceTypeModel) VALUES ('Arctech Bell', 'Arctech', 'Bell', 'Arctech', 'bell');
INSERT INTO DeviceTypes (DeviceTypeName, DeviceTypeManufacturer, DeviceTypeCategory, DeviceTypeProtocol, DeviceTypeModel) VALUES ('Rising Sun Code Switch', 'Rising Sun', 'CodeSwitch', 'RisingSun', 'codeswitch');
INSERT INTO DeviceTypes (DeviceTypeName, DeviceTypeManufacturer, DeviceTypeCategory, DeviceTypeProtocol, DeviceTypeModel) VALUES ('Rising Sun Self Learning', 'Rising Sun', 'SelfLearningRelay', 'RisingSun', 'selflearning');
INSERT INTO DeviceTypes (DeviceTypeName, DeviceTypeManufacturer, DeviceTypeCategory, DeviceTypeProtocol, DeviceTypeModel) VALUES ('Waveman Code Switch', 'Waveman', 'CodeSwitch', 'Waveman', 'codeswitch');
INSERT INTO DeviceTypes (DeviceTypeName, DeviceTypeManufacturer, DeviceTypeCategory, DeviceTypeProtocol, DeviceTypeModel) VALUES ('Sartano Code Switch', 'Sartano', 'CodeSwitch', 'Sartano', 'codeswitch');
INSERT INTO DeviceTypes (DeviceTypeName, DeviceTypeManufacturer, DeviceTypeCategory, DeviceTypeProtocol, DeviceTypeModel) VALUES ('UPM Self Learning', 'UPM', 'SelfLearningRelay', 'UPM', 'selflearning');
INSERT INTO DeviceTypes (DeviceTypeName, DeviceTypeManufacturer, DeviceTypeCategory, DeviceTypeProtocol, DeviceTypeModel) VALUES ('Brateck Code Switch', 'Brateck', 'CodeSwitch', 'Brateck', 'codeswitch');
INSERT INTO DeviceTypes (DeviceTypeName, DeviceTypeManufacturer, DeviceTypeCategory, DeviceTypeProtocol, DeviceTypeModel) VALUES ('Ikea Self Learning Dimmer', 'Ikea', 'SelfLearningDimmer', 'Ikea', 'selflearning-dimmer');
INSERT INTO DeviceTypes (DeviceTypeName, DeviceTypeManufacturer, DeviceTypeCategory, DeviceTypeProtocol, DeviceTypeModel) VALUES ('Fuhaote Code Switch', 'Fuhaote', 'CodeSwitch', 'Fuhaote', 'codeswitch');
INSERT INTO DeviceTypes (DeviceTypeName, DeviceTypeManufacturer, DeviceTypeCategory, DeviceTypeProtocol, DeviceTypeModel) VALUES ('Everflourish Code Switch', 'Everflourish', 'CodeSwitch', 'Everflourish', 'codeswitch');
INSERT INTO DeviceTypes (DeviceTypeName, DeviceTypeManufacturer, DeviceTypeCategory, DeviceTypeProtocol, DeviceTypeModel) VALUES ('Everflourish Self Learning', 'Everflourish', 'SelfLearningRelay', 'Everflourish', 'selflearning');
INSERT INTO DeviceTypes (DeviceTypeName, DeviceTypeManufacturer, DeviceTypeCategory, DeviceTypeProtocol, DeviceTypeModel) VALUES ('X10 Code Switch', 'X10', 'CodeSwitch', 'X10', 'codeswitch');
INSERT INTO DeviceTypes (DeviceTypeName, DeviceTypeManufacturer, DeviceTypeCategory, DeviceTypeProtocol, DeviceTypeModel) VALUES ('Yidong Code Switch', 'Yidong', 'CodeSwitch', 'Yidong', 'codeswitch');
INSERT INTO DeviceTypes (DeviceTypeName, DeviceTypeManufacturer, DeviceTypeCategory, DeviceTypeProtocol, DeviceTypeModel) VALUES ('Silvanchip Self Learning', 'Silvanchip', 'SelfLearningRelay', 'Silvanchip', 'ecosavers');

INSERT INTO Scenarios (ScenarioID, ScenarioName, ScenarioAbbreviation, ScenarioIndex, ScenarioCanBeDeleted, ScenarioReadOnly, ScenarioActive, ScenarioNextScenarioType, ScenarioEnabled) VALUES (1, 'AllAuto', 'AA', 1, 0, 1, 1, 'NoSuccessor', 1);
INSERT INTO Scenarios (ScenarioID, ScenarioName, ScenarioAbbreviation, ScenarioIndex, ScenarioCanBeDeleted, ScenarioReadOnly, ScenarioActive, ScenarioNextScenarioType, ScenarioEnabled) VALUES (2, 'AllStopped', 'AS', 2, 0, 1, 0, 'NoSuccessor', 1);

INSERT INTO ScheduleModes (ScheduleModeID, ScheduleModeName, ScheduleModeAbbreviation, ScheduleModeIndex, ScheduleModeCanBeDeleted, ScheduleModeReadOnly, ScheduleModeActive, ScheduleModeEnabled) VALUES (1, 'Default', 'DEF', 1, 0, 0, 1, 1);

-- System settings read by name. The licence settings stay empty: no key is shipped.
INSERT INTO SystemSettings (SystemSettingName, SystemSettingDataType, SystemSettingValue, SystemSettingCanBeDeleted, SystemSettingReadOnly) VALUES
    ('CurDbVersion', 'System.String', '35', 0, 1),
    ('ExecutedUpgrScr', 'System.String', '35', 0, 1),
    ('LicenseKey', 'System.String', NULL, 0, 0),
    ('LicenseName', 'System.String', NULL, 0, 0),
    ('SupportServicesBaseAddress', 'System.String', 'http://127.0.0.1', 0, 0),
    ('RESTUser', 'System.String', 'user', 0, 0),
    ('RESTPass', 'System.String', 'pass', 0, 0),
    ('RESTServicePort', 'System.Int32', '8800', 0, 0),
    ('CurrentLocationCoord', 'System.String', '59::20::0::North&&18::4::0::East', 0, 0),
    ('GenericSendCount', 'System.Int32', '1', 0, 0),
    ('GenericStateLockPeriod', 'System.String', '00:00:05', 0, 0),
    ('PostTransmissionDelay', 'System.Int32', '100', 0, 0),
    ('PostponeOnErrorMs', 'System.Int32', '5000', 0, 0),
    ('MinMonitorQueueProcessingDelay', 'System.Int32', '0', 0, 0),
    ('IdenticalEventsTimePeriodThreshold', 'System.Int32', '2500', 0, 0),
    ('MinReqClientVersion', 'System.String', '3.2.0.0', 0, 1),
    ('MinReqTelldusDriverVersion', 'System.String', '2.0.0', 0, 1),
    ('MaxAllowedTelldusDriverVersion', 'System.String', '2.1.2', 0, 1),
    ('AutoSyncEnabled', 'System.Boolean', 'False', 0, 0),
    ('AutoSyncIntervalMinutes', 'System.Int32', '120', 0, 0),
    ('AutoSyncAtServerStartup', 'System.Boolean', 'False', 0, 0),
    ('TemperaturNuMainRSSFeed', 'System.String', 'http://www.temperatur.nu/rss2.php', 0, 0),
    ('DataSourceValueStoreMaxCount', 'System.Int32', '10000', 0, 0),
    ('DataSourceValueReinitSchedule', 'System.String', '0 4 * * *', 0, 0),
    ('ServerIdentity', 'System.String', NULL, 0, 0),
    ('CentralHubCommunicationAllowed', 'System.Boolean', 'False', 0, 0),
    ('CentralHubAddress', 'System.String', 'net.tcp://127.0.0.1:12100/CentralHub/', 0, 0),
    ('CentralHubHeartbeatEnabled', 'System.Boolean', 'False', 0, 0),
    ('CentralHubHeartbeatInterval', 'System.Int32', '60000', 0, 0),
    ('TelldusWrapperEnabled', 'System.Boolean', 'True', 0, 0),
    ('TelldusCallbackRawEnabled', 'System.Boolean', 'True', 0, 0),
    ('TelldusCallbackDeviceEventEnabled', 'System.Boolean', 'True', 0, 0),
    ('TelldusCallbackDeviceChangeEnabled', 'System.Boolean', 'True', 0, 0),
    ('TelldusCallbackSensorEventEnabled', 'System.Boolean', 'True', 0, 0),
    ('RFXComWrapperEnabled', 'System.Boolean', 'False', 0, 0),
    ('RFXComCallbackRawEnabled', 'System.Boolean', 'True', 0, 0),
    ('RFXComMode', 'System.String', 'TCP', 0, 0),
    ('RFXComIPAddress', 'System.String', '127.0.0.1', 0, 0),
    ('RFXComTCPPort', 'System.Int32', '10001', 0, 0),
    ('RFXComComPortName', 'System.String', '/dev/ttyUSB0', 0, 0);

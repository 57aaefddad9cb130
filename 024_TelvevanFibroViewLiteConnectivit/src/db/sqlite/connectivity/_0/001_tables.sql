-- Connectivity store (connectivity.sqlite), schema version 7 in full: the channels' messages and
-- the task wizard's jobs. Columns follow Telvevan.Core.Data.ChannelMessage and TaskEditInfo;
-- channel_log is here too, though the channels' logs are written and cleaned in the log store.
CREATE TABLE IF NOT EXISTS channel_message (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  ExternalId TEXT NULL,
  ChannelId INTEGER NOT NULL DEFAULT 0,
  Tag TEXT NULL,
  RawMessage TEXT NULL,
  StructMessage TEXT NULL,
  ArrivedAt DATETIME NULL,
  UpdatedAt DATETIME NULL,
  Status INTEGER NOT NULL DEFAULT 0,
  IsSuccess INTEGER NULL,
  Attempts INTEGER NOT NULL DEFAULT 0,
  Error TEXT NULL,
  IsResend INTEGER NULL,
  ProcessTime INTEGER NOT NULL DEFAULT 0,
  ContentType INTEGER NOT NULL DEFAULT 0,
  MachineName TEXT NULL
);
CREATE INDEX IF NOT EXISTS IX_channel_message_ChannelId_Status ON channel_message (ChannelId, Status);
CREATE INDEX IF NOT EXISTS IX_channel_message_ChannelId_ExternalId ON channel_message (ChannelId, ExternalId);
CREATE INDEX IF NOT EXISTS IX_channel_message_UpdatedAt ON channel_message (UpdatedAt);

CREATE TABLE IF NOT EXISTS channel_log (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  MessageId INTEGER NOT NULL DEFAULT 0,
  ChannelId INTEGER NOT NULL DEFAULT 0,
  Tag TEXT NULL,
  Message TEXT NULL,
  StartTime DATETIME NULL,
  EndTime DATETIME NULL
);

CREATE TABLE IF NOT EXISTS TaskEditInfo (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  Name TEXT NULL,
  Description TEXT NULL,
  TaskTriggerEnum INTEGER NOT NULL DEFAULT 0,
  CustomScript TEXT NULL,
  ScheduleType INTEGER NOT NULL DEFAULT 0,
  StartTime DATETIME NULL,
  WeekDay INTEGER NOT NULL DEFAULT 0,
  DayOfMonth INTEGER NOT NULL DEFAULT 0,
  ActionType INTEGER NOT NULL DEFAULT 0,
  ActionDataType INTEGER NOT NULL DEFAULT 0,
  DeviceFilter TEXT NULL,
  PublishStatus INTEGER NOT NULL DEFAULT 0,
  ReportTemplate TEXT NULL,
  ReportType INTEGER NOT NULL DEFAULT 0,
  DateSelectorRange INTEGER NOT NULL DEFAULT 0,
  DateNumber INTEGER NULL,
  DataCount INTEGER NULL,
  ChannelID INTEGER NULL,
  IsStart INTEGER NOT NULL DEFAULT 0,
  IsDeleted INTEGER NOT NULL DEFAULT 0
);

-- Connectivity log store (connectivity_log.sqlite), schema version 2 in full: channel logs
-- (Telvevan.Core.Data.ChannelLog) and the audit log (AuditLog).
CREATE TABLE IF NOT EXISTS channel_log (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  MessageId INTEGER NOT NULL DEFAULT 0,
  ChannelId INTEGER NOT NULL DEFAULT 0,
  Tag TEXT NULL,
  Message TEXT NULL,
  StartTime DATETIME NULL,
  EndTime DATETIME NULL
);
CREATE INDEX IF NOT EXISTS IX_channel_log_ChannelId ON channel_log (ChannelId);
CREATE INDEX IF NOT EXISTS IX_channel_log_StartTime ON channel_log (StartTime);

CREATE TABLE IF NOT EXISTS audit_log (
  ID INTEGER PRIMARY KEY AUTOINCREMENT,
  UserId INTEGER NULL,
  UserName TEXT NULL,
  RoleName TEXT NULL,
  IP TEXT NULL,
  Place TEXT NULL,
  Operate TEXT NULL,
  Result TEXT NULL,
  Notes TEXT NULL,
  CreateTime DATETIME NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_audit_log_CreateTime ON audit_log (CreateTime);

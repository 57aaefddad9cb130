-- Connectivity log store ({database}_connectivity_log), schema version 2 in full: channel logs
-- (Telvevan.Core.Data.ChannelLog) and the audit log (AuditLog).
CREATE TABLE IF NOT EXISTS `channel_log` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `MessageId` INT NOT NULL DEFAULT 0,
  `ChannelId` INT NOT NULL DEFAULT 0,
  `Tag` VARCHAR(255) NULL,
  `Message` LONGTEXT NULL,
  `StartTime` DATETIME(3) NULL,
  `EndTime` DATETIME(3) NULL,
  PRIMARY KEY (`ID`),
  KEY `IX_channel_log_ChannelId` (`ChannelId`),
  KEY `IX_channel_log_StartTime` (`StartTime`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `audit_log` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `UserId` INT NULL,
  `UserName` VARCHAR(255) NULL,
  `RoleName` VARCHAR(255) NULL,
  `IP` VARCHAR(64) NULL,
  `Place` VARCHAR(255) NULL,
  `Operate` VARCHAR(255) NULL,
  `Result` VARCHAR(255) NULL,
  `Notes` LONGTEXT NULL,
  `CreateTime` DATETIME(3) NOT NULL,
  PRIMARY KEY (`ID`),
  KEY `IX_audit_log_CreateTime` (`CreateTime`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

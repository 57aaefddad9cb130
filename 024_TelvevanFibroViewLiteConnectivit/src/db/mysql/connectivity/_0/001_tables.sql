-- Connectivity store ({database}_connectivity), schema version 2 in full: the channels' messages
-- and the task wizard's jobs. Columns follow Telvevan.Core.Data.ChannelMessage and TaskEditInfo;
-- channel_log is here too, though the channels' logs are written and cleaned in the log store.
CREATE TABLE IF NOT EXISTS `channel_message` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `ExternalId` VARCHAR(255) NULL,
  `ChannelId` INT NOT NULL DEFAULT 0,
  `Tag` VARCHAR(255) NULL,
  `RawMessage` LONGTEXT NULL,
  `StructMessage` LONGTEXT NULL,
  `ArrivedAt` DATETIME(3) NULL,
  `UpdatedAt` DATETIME(3) NULL,
  `Status` INT NOT NULL DEFAULT 0,
  `IsSuccess` TINYINT(1) NULL,
  `Attempts` INT NOT NULL DEFAULT 0,
  `Error` LONGTEXT NULL,
  `IsResend` TINYINT(1) NULL,
  `ProcessTime` INT NOT NULL DEFAULT 0,
  `ContentType` INT NOT NULL DEFAULT 0,
  `MachineName` VARCHAR(255) NULL,
  PRIMARY KEY (`ID`),
  KEY `IX_channel_message_ChannelId_Status` (`ChannelId`, `Status`),
  KEY `IX_channel_message_ChannelId_ExternalId` (`ChannelId`, `ExternalId`),
  KEY `IX_channel_message_UpdatedAt` (`UpdatedAt`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `channel_log` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `MessageId` INT NOT NULL DEFAULT 0,
  `ChannelId` INT NOT NULL DEFAULT 0,
  `Tag` VARCHAR(255) NULL,
  `Message` LONGTEXT NULL,
  `StartTime` DATETIME(3) NULL,
  `EndTime` DATETIME(3) NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `TaskEditInfo` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `Name` VARCHAR(255) NULL,
  `Description` LONGTEXT NULL,
  `TaskTriggerEnum` INT NOT NULL DEFAULT 0,
  `CustomScript` LONGTEXT NULL,
  `ScheduleType` INT NOT NULL DEFAULT 0,
  `StartTime` DATETIME(3) NULL,
  `WeekDay` INT NOT NULL DEFAULT 0,
  `DayOfMonth` INT NOT NULL DEFAULT 0,
  `ActionType` INT NOT NULL DEFAULT 0,
  `ActionDataType` INT NOT NULL DEFAULT 0,
  `DeviceFilter` LONGTEXT NULL,
  `PublishStatus` INT NOT NULL DEFAULT 0,
  `ReportTemplate` LONGTEXT NULL,
  `ReportType` INT NOT NULL DEFAULT 0,
  `DateSelectorRange` INT NOT NULL DEFAULT 0,
  `DateNumber` INT NULL,
  `DataCount` INT NULL,
  `ChannelID` INT NULL,
  `IsStart` TINYINT(1) NOT NULL DEFAULT 0,
  `IsDeleted` TINYINT(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

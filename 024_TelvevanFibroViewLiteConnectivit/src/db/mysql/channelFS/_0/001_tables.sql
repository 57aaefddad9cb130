-- Channel store on MySQL: with MySQL the channel tables live in the server's main database ({database}),
-- so these statements belong to the main schema (InitFSChannelDBSchema creates them only for SQLite).
-- Channels and their inbound and outbound settings (Telvevan.Core.Data.ChannelInstance, InBoundSetting,
-- OutBoundSetting) and message templates (MessageTemplate; the hard delete finds rows by id). The
-- dictionaries the scripts look up (fsconnect_dictionary, fsconnect_dictionary_item) are in the main schema.
CREATE TABLE IF NOT EXISTS `channel` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `Name` VARCHAR(255) NULL,
  `InBoundId` INT NOT NULL DEFAULT 0,
  `OutBoundId` INT NOT NULL DEFAULT 0,
  `Description` LONGTEXT NULL,
  `Status` INT NOT NULL DEFAULT 0,
  `Timestamp` DATETIME(3) NULL,
  `PreInBoundScript` LONGTEXT NULL,
  `Script` LONGTEXT NULL,
  `PostOutBoundScript` LONGTEXT NULL,
  `ResponseTemplate` LONGTEXT NULL,
  `ErrorResponseTemplate` LONGTEXT NULL,
  `SupportPatientSearch` TINYINT(1) NOT NULL DEFAULT 0,
  `EnableDetailLog` TINYINT(1) NOT NULL DEFAULT 0,
  `ResponseTemplateID` VARCHAR(64) NULL,
  `ErrorResponseTemplateID` VARCHAR(64) NULL,
  `MessageProcessType` INT NOT NULL DEFAULT 0,
  `Error` LONGTEXT NULL,
  `MessageProcessTimeoutInSeconds` INT NOT NULL DEFAULT 60,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `inbound` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `Type` INT NOT NULL DEFAULT 0,
  `Content` LONGTEXT NULL,
  `Timestamp` DATETIME(3) NULL,
  `ExecutionDelay` INT NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `outbound` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `Type` INT NOT NULL DEFAULT 0,
  `Content` LONGTEXT NULL,
  `Timestamp` DATETIME(3) NULL,
  `ExecutionDelay` INT NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `message_template` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `TemplateID` VARCHAR(64) NOT NULL,
  `TemplateName` VARCHAR(255) NULL,
  `TemplateText` LONGTEXT NULL,
  `DebugText` LONGTEXT NULL,
  `TemplateEngine` INT NOT NULL DEFAULT 0,
  `IsDeleted` TINYINT(1) NULL,
  `CreatedAt` DATETIME(3) NULL,
  `UpdatedAt` DATETIME(3) NULL,
  `ContentType` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`),
  UNIQUE KEY `UX_message_template_TemplateID` (`TemplateID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

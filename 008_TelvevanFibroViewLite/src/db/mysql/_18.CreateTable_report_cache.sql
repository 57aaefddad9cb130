-- The LHM report cache (read by LHMHttpClientService at start, which creates the table when it is missing).
CREATE TABLE IF NOT EXISTS `report_cache` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `ExamUid` VARCHAR(255) NULL,
  `ReportStatus` VARCHAR(255) NULL,
  `CreationTime` DATETIME(3) NULL,
  `ContentStr` LONGTEXT NULL,
  `ReportType` VARCHAR(255) NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

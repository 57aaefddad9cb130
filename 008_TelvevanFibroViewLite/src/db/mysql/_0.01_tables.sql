-- Main database (MySQL/MariaDB), version 0: every table and view the server's services use.
-- Read by EmbedScriptProvider (root folder db/mysql, version folder _0) and run in name order by
-- MySqlDbSchemaHelper. Columns follow the entity classes of parts 026/032 and the SQL of the services.

CREATE TABLE IF NOT EXISTS `institutions` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `IssueTo` LONGTEXT NULL,
  `Title` LONGTEXT NULL,
  `InstitutionId` VARCHAR(255) NULL,
  `InstitutionType` INT NULL,
  `IsActive` INT NOT NULL DEFAULT 0,
  `Address` LONGTEXT NULL,
  `CreateTime` DATETIME(3) NULL,
  `ExternalCode` VARCHAR(255) NULL,
  `UpdateTime` DATETIME(3) NULL,
  `Logo` LONGTEXT NULL,
  `ImagePath` LONGTEXT NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `institution_device` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `InstitutionId` VARCHAR(255) NULL,
  `SerialNumber` VARCHAR(255) NULL,
  `IsValid` TINYINT(1) NOT NULL DEFAULT 0,
  `UpdateTime` DATETIME(3) NULL,
  `CreateTime` DATETIME(3) NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `lic_device` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `SerialNumber` VARCHAR(255) NULL,
  `IsValid` TINYINT(1) NOT NULL DEFAULT 0,
  `CreateTime` DATETIME(3) NULL,
  `UpdateTime` DATETIME(3) NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `institution_user` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `InstitutionId` VARCHAR(255) NULL,
  `UserID` INT NOT NULL DEFAULT 0,
  `UpdateTime` DATETIME(3) NULL,
  `CreateTime` DATETIME(3) NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `institution_image` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `InstitutionId` VARCHAR(255) NULL,
  `ImageType` INT NOT NULL DEFAULT 0,
  `ImageStr` LONGTEXT NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `user` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `Account` VARCHAR(255) NULL,
  `Name` VARCHAR(255) NULL,
  `Password` LONGTEXT NULL,
  `RoleCode` VARCHAR(255) NULL,
  `ExtendID` VARCHAR(255) NULL,
  `InstitutionId` VARCHAR(255) NULL,
  `CreateTime` DATETIME(3) NULL,
  `UpdateTime` DATETIME(3) NULL,
  `ImageString` LONGTEXT NULL,
  `ImagePath` LONGTEXT NULL,
  `IsValid` TINYINT(1) NOT NULL DEFAULT 0,
  `ESPassID` VARCHAR(255) NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `role` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `Code` VARCHAR(255) NULL,
  `Name` VARCHAR(255) NULL,
  `CreateTime` DATETIME(3) NULL,
  `UpdateTime` DATETIME(3) NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `fsconnect_device` (
  `Uid` VARCHAR(128) NOT NULL,
  `Active` TINYINT(1) NULL,
  `Model` VARCHAR(255) NULL,
  `SerialNumber` VARCHAR(255) NULL,
  `SoftwareVersion` VARCHAR(255) NULL,
  `Culture` VARCHAR(255) NULL,
  `SigninToken` VARCHAR(255) NULL,
  `SigninTime` DATETIME(3) NULL,
  `SigninRawRequest` LONGTEXT NULL,
  `DisplayName` VARCHAR(255) NULL,
  `IPAddress` VARCHAR(255) NULL,
  PRIMARY KEY (`Uid`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `device_property` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `Device` VARCHAR(255) NULL,
  `Property` VARCHAR(255) NULL,
  `Value` LONGTEXT NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `exam` (
  `ExamUID` VARCHAR(128) NOT NULL,
  `ESUID` VARCHAR(255) NULL,
  `FirstName` VARCHAR(255) NULL,
  `LastName` VARCHAR(255) NULL,
  `DateOfBirthValue` INT NULL,
  `Gender` INT NULL,
  `Code` VARCHAR(255) NULL,
  `Height` DOUBLE NULL,
  `Weight` DOUBLE NULL,
  `PatientPositioning` INT NULL,
  `OptimalPositionFinding` INT NULL,
  `AxillaryLine` INT NULL,
  `IntercostaleSpace` INT NULL,
  `NarrowIntercostalSpace` TINYINT(1) NULL,
  `ThickPanniculus` TINYINT(1) NULL,
  `SuboptimalUltrasound` TINYINT(1) NULL,
  `MajorVascularStructures` TINYINT(1) NULL,
  `AppropriateFastingConditions` TINYINT(1) NULL,
  `ReferringPhysician` LONGTEXT NULL,
  `InstitutionId` VARCHAR(255) NULL,
  `Date` DATETIME(3) NULL,
  `ExamType` INT NULL,
  `StiffnessMedianValue` INT NULL,
  `StiffnessIQRValue` INT NULL,
  `CAPMedian` INT NULL,
  `CAPIQR` INT NULL,
  `ShearWaveSpeedMedian` DOUBLE NULL,
  `NumberOfMeasureTotal` INT NULL,
  `NumberOfMeasureValid` INT NULL,
  `DeviceSerialNumber` VARCHAR(255) NULL,
  `DeviceModel` VARCHAR(255) NULL,
  `InstitutionName` VARCHAR(255) NULL,
  `Timestamp` DATETIME(3) NULL,
  `Source` LONGTEXT NULL,
  `PatientId` VARCHAR(255) NULL,
  `Comments` LONGTEXT NULL,
  `ContactNumber` VARCHAR(255) NULL,
  `Operator` LONGTEXT NULL,
  `ProbeName` VARCHAR(255) NULL,
  `ProbeModel` VARCHAR(255) NULL,
  `ProbeSerialNumber` VARCHAR(255) NULL,
  `ProbeCalibrationStatus` VARCHAR(255) NULL,
  `ProbeCalibrationDate` DATETIME(3) NULL,
  `Indication` LONGTEXT NULL,
  `ReportStatus` INT NULL,
  `IsDeleted` TINYINT(1) NULL,
  `USImages` LONGTEXT NULL,
  `Ast` INT NULL,
  `AstDate` DATETIME(3) NULL,
  `Fast` DOUBLE NULL,
  `FastDate` DATETIME(3) NULL,
  `IsEnhancedAlgorithm` TINYINT(1) NULL,
  `EnhancedCapProgress` INT NULL,
  `EnhancedCapMean` INT NULL,
  `EnhancedCapSD` INT NULL,
  `WorklistUid` VARCHAR(255) NULL,
  `OutPatientCode` VARCHAR(255) NULL,
  `InPatientCode` VARCHAR(255) NULL,
  `BedCode` VARCHAR(255) NULL,
  `ApplyDept` LONGTEXT NULL,
  `ExamDept` LONGTEXT NULL,
  `HasBModeCaptured` TINYINT(1) NOT NULL DEFAULT 0,
  `StudyCode` VARCHAR(255) NULL,
  `SubjectId` VARCHAR(255) NULL,
  `Organ` INT NULL,
  `OperatingUser` LONGTEXT NULL,
  `CheckDoctor` LONGTEXT NULL,
  `CheckDoctorNo` VARCHAR(255) NULL,
  `ReportIndication` LONGTEXT NULL,
  `ExamPPEUID` VARCHAR(255) NULL,
  `ExamDuration` INT NOT NULL DEFAULT 0,
  `IQRMedian` INT NULL,
  PRIMARY KEY (`ExamUID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `fsconnect_patient` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `Active` TINYINT(1) NULL,
  `Origin` VARCHAR(255) NULL,
  `ESCloudID` VARCHAR(255) NULL,
  `DateOfBirth` DATETIME(3) NULL,
  `DicomAeTitle` LONGTEXT NULL,
  `DicomPatientUid` VARCHAR(255) NULL,
  `DsPatientUid` VARCHAR(255) NULL,
  `EmrMessageId` VARCHAR(255) NULL,
  `Code` VARCHAR(255) NULL,
  `FirstName` VARCHAR(255) NULL,
  `LastName` VARCHAR(255) NULL,
  `Gender` INT NULL,
  `Height` DOUBLE NULL,
  `Weight` DOUBLE NULL,
  `Doctor` LONGTEXT NULL,
  `Contact` LONGTEXT NULL,
  `Ts` DATETIME(3) NULL,
  `HospitalCardNo` VARCHAR(255) NULL,
  `AeraCode` VARCHAR(255) NULL,
  `AeraName` VARCHAR(255) NULL,
  `CheckupPatientNo` VARCHAR(255) NULL,
  `DataField1` LONGTEXT NULL,
  `DataField2` LONGTEXT NULL,
  `LongDataField` LONGTEXT NULL,
  `ESPass` LONGTEXT NULL,
  `IsDeleted` TINYINT(1) NULL,
  `Remark` LONGTEXT NULL,
  `DM_New` INT NULL,
  `DM` INT NULL,
  `DMDate` DATETIME(3) NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `fsconnect_worklist` (
  `Uid` VARCHAR(128) NOT NULL,
  `Active` TINYINT(1) NULL,
  `Origin` VARCHAR(255) NULL,
  `EsCloudWorklistId` VARCHAR(255) NULL,
  `MessageId` VARCHAR(255) NULL,
  `EmrMessageId` VARCHAR(255) NULL,
  `Comment` LONGTEXT NULL,
  `IsArrived` TINYINT(1) NULL,
  `Status` INT NULL,
  `TimeArrival` DATETIME(3) NULL,
  `TimeBegin` DATETIME(3) NULL,
  `TimeEnd` DATETIME(3) NULL,
  `PatientId` INT NULL,
  `SendingApplication` LONGTEXT NULL,
  `TargetDevice` VARCHAR(255) NULL,
  `IsDeleted` TINYINT(1) NULL,
  `ExamUid` VARCHAR(255) NULL,
  `Ts` DATETIME(3) NULL,
  `InPatientNo` VARCHAR(255) NULL,
  `OutPatientNo` VARCHAR(255) NULL,
  `CheckupPatientNo` VARCHAR(255) NULL,
  `BedNo` VARCHAR(255) NULL,
  `PatientType` INT NULL,
  `ApplyDeptCode` VARCHAR(255) NULL,
  `ApplyDeptName` VARCHAR(255) NULL,
  `ApplyDocNo` VARCHAR(255) NULL,
  `ApplyDocName` VARCHAR(255) NULL,
  `OpDeptCode` VARCHAR(255) NULL,
  `OpDeptName` VARCHAR(255) NULL,
  `OperatorNo` VARCHAR(255) NULL,
  `OperatorName` VARCHAR(255) NULL,
  `ExamTypeCode` VARCHAR(255) NULL,
  `ExamTypeName` VARCHAR(255) NULL,
  `DataField1` LONGTEXT NULL,
  `DataField2` LONGTEXT NULL,
  `LongDataField` LONGTEXT NULL,
  `Indication` LONGTEXT NULL,
  `DICOMAccessionNumber` VARCHAR(255) NULL,
  `DICOMStudyInstanceID` VARCHAR(255) NULL,
  `DICOMPatientID` VARCHAR(255) NULL,
  `CheckinNo` VARCHAR(255) NULL,
  `EDCSubjectID` VARCHAR(255) NULL,
  `EDCProjectID` VARCHAR(255) NULL,
  `EDCFollowUpID` VARCHAR(255) NULL,
  `InstitutionId` INT NULL,
  `Chargestate` LONGTEXT NULL,
  PRIMARY KEY (`Uid`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `fsconnect_dictionary` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `ExternalID` VARCHAR(255) NULL,
  `Name` VARCHAR(255) NULL,
  `DisplayName` VARCHAR(255) NULL,
  `Description` LONGTEXT NULL,
  `Ts` DATETIME(3) NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `fsconnect_dictionary_item` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `ExternalID` VARCHAR(255) NULL,
  `DictionaryID` INT NOT NULL DEFAULT 0,
  `Key` VARCHAR(255) NULL,
  `DisplayValue` LONGTEXT NULL,
  `ValueType` INT NULL,
  `Value` LONGTEXT NULL,
  `Ts` DATETIME(3) NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `fsconnect_report` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `HashId` VARCHAR(255) NULL,
  `ExamId` VARCHAR(255) NULL,
  `PatientId` VARCHAR(255) NULL,
  `DsPatientUid` VARCHAR(255) NULL,
  `Format` VARCHAR(255) NULL,
  `Path` LONGTEXT NULL,
  `Status` INT NOT NULL DEFAULT 0,
  `CreatedAt` DATETIME(3) NULL,
  `IsDeleted` TINYINT(1) NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `fsconnect_reportScore` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `HashId` VARCHAR(255) NULL,
  `ExamId` VARCHAR(255) NULL,
  `PatientId` VARCHAR(255) NULL,
  `DsPatientUid` VARCHAR(255) NULL,
  `RecordId` INT NOT NULL DEFAULT 0,
  `Format` VARCHAR(255) NULL,
  `Path` LONGTEXT NULL,
  `Status` INT NOT NULL DEFAULT 0,
  `CreatedAt` DATETIME(3) NULL,
  `IsDeleted` TINYINT(1) NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `fsconnect_collection_report` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `HashId` VARCHAR(255) NULL,
  `ExamUid` VARCHAR(255) NULL,
  `PatientId` VARCHAR(255) NULL,
  `WorklistUid` VARCHAR(255) NULL,
  `Format` VARCHAR(255) NULL,
  `Path` LONGTEXT NULL,
  `Status` INT NOT NULL DEFAULT 0,
  `CreatedAt` DATETIME(3) NULL,
  `IsDeleted` TINYINT(1) NULL,
  `RecordId` INT NOT NULL DEFAULT 0,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `report_cache` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `ExamUid` VARCHAR(255) NULL,
  `ReportStatus` VARCHAR(255) NULL,
  `CreationTime` DATETIME(3) NULL,
  `ContentStr` LONGTEXT NULL,
  `ReportType` VARCHAR(255) NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `report_template` (
  `Id` INT NOT NULL AUTO_INCREMENT,
  `DisplayName` VARCHAR(255) NULL,
  `IsActivate` TINYINT(1) NOT NULL DEFAULT 0,
  `FileName` VARCHAR(255) NULL,
  `Description` LONGTEXT NULL,
  `ReportMode` INT NOT NULL DEFAULT 0,
  `IndicationVersion` INT NOT NULL DEFAULT 0,
  `DefaultDisplayPage` INT NOT NULL DEFAULT 0,
  `CreatedAt` DATETIME(3) NULL,
  `UpdatedAt` DATETIME(3) NULL,
  PRIMARY KEY (`Id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `exam_elasticimage` (
  `ExamId` VARCHAR(128) NOT NULL,
  `ElasticImage` LONGTEXT NULL,
  `Timestamp` DATETIME(3) NULL,
  PRIMARY KEY (`ExamId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `exam_sign` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `ExamUid` VARCHAR(255) NULL,
  `ExamSignImageStr` LONGTEXT NULL,
  PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `config_parameters` (
  `KeyName` VARCHAR(100) NOT NULL,
  `ConfigValue` LONGTEXT NULL,
  `Timestamp` DATETIME(3) NULL,
  PRIMARY KEY (`KeyName`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `ppe_exam` (
  `ExamUId` VARCHAR(255) NULL,
  `Operator` LONGTEXT NULL,
  `PpekeyUId` VARCHAR(255) NULL,
  `ExamAt` DATETIME(3) NULL,
  `ExamEnd` DATETIME(3) NULL,
  `ValidMeasurement` INT NOT NULL DEFAULT 0,
  `TotalMeasurement` INT NOT NULL DEFAULT 0,
  `Organ` VARCHAR(255) NULL,
  `PatientId` VARCHAR(255) NULL,
  `ReportedAt` DATETIME(3) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `score_illustrate` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `Name` VARCHAR(255) NULL,
  `Introduce` LONGTEXT NULL,
  `CalculationPublicity` LONGTEXT NULL,
  `Notes` LONGTEXT NULL,
  `CreateTime` DATETIME(3) NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `score_calculation` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `IllustrateID` INT NOT NULL DEFAULT 0,
  `PatientID` INT NOT NULL DEFAULT 0,
  `Result` DOUBLE NOT NULL DEFAULT 0,
  `Notes` LONGTEXT NULL,
  `CreateTime` DATETIME(3) NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `score_calculation_record` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `PatientID` INT NOT NULL DEFAULT 0,
  `ExamUID` VARCHAR(255) NULL,
  `CalculationIds` LONGTEXT NULL,
  `Notes` LONGTEXT NULL,
  `CreateTime` DATETIME(3) NULL,
  `Age` INT NULL,
  `Gender` INT NULL,
  `DM` TINYINT(1) NULL,
  `IsDelete` TINYINT(1) NOT NULL DEFAULT 0,
  `ReportStatus` INT NOT NULL DEFAULT 0,
  `WorklistUid` VARCHAR(255) NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `score_medicalIndex_illustrate` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `Name` VARCHAR(255) NULL,
  `Introduce` LONGTEXT NULL,
  `Unit` VARCHAR(255) NULL,
  `Notes` LONGTEXT NULL,
  `CreateTime` DATETIME(3) NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `score_medicalIndex_value` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `MedicalIllustrateID` INT NOT NULL DEFAULT 0,
  `PatientID` INT NOT NULL DEFAULT 0,
  `ScoreCalRecordID` INT NOT NULL DEFAULT 0,
  `Result` DOUBLE NOT NULL DEFAULT 0,
  `Notes` LONGTEXT NULL,
  `CreateTime` DATETIME(3) NULL,
  `IsDelete` TINYINT(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `clinicalstudy` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `Code` VARCHAR(255) NULL,
  `Title` LONGTEXT NULL,
  `Desc` LONGTEXT NULL,
  `Researcher` LONGTEXT NULL,
  `Protocol` LONGTEXT NULL,
  `CrfTemplate` LONGTEXT NULL,
  `Contact` LONGTEXT NULL,
  `ContactNumber` VARCHAR(255) NULL,
  `Timestamp` DATETIME(3) NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `subject` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `StudyID` INT NOT NULL DEFAULT 0,
  `GroupID` INT NULL,
  `Code` VARCHAR(255) NULL,
  `PatientId` INT NULL,
  `Timestamp` DATETIME(3) NULL,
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

CREATE TABLE IF NOT EXISTS `dic_config` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `Key` VARCHAR(255) NULL,
  `Value` LONGTEXT NULL,
  `UpdateTime` DATETIME(3) NULL,
  `CreateTime` DATETIME(3) NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `realtime_ppe_key_payload` (
  `PPEKeyUID` INT NOT NULL AUTO_INCREMENT,
  `UID` VARCHAR(255) NULL,
  `IssueTo` LONGTEXT NULL,
  `InstitutionId` VARCHAR(255) NULL,
  `InstitutionName` VARCHAR(255) NULL,
  `VelmeTecDevice` LONGTEXT NULL,
  `ExpireOn` DATETIME(3) NULL,
  `ExamCount` INT NOT NULL DEFAULT 0,
  `CreatedOn` DATETIME(3) NULL,
  `RemainingTimes` INT NOT NULL DEFAULT 0,
  `DeviceSystemVersion` VARCHAR(255) NULL,
  `FileExpireOn` DATETIME(3) NULL,
  `ImportedAt` DATETIME(3) NULL,
  `Imported` TINYINT(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (`PPEKeyUID`),
  KEY `IX_realtime_ppe_key_payload_UID` (`UID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `sendMessage` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `FromName` VARCHAR(255) NULL,
  `ToName` VARCHAR(255) NULL,
  `MessageType` VARCHAR(255) NULL,
  `Title` LONGTEXT NULL,
  `Content` LONGTEXT NULL,
  `CreateAt` DATETIME(3) NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `subjectexam` (
  `ID` INT NOT NULL AUTO_INCREMENT,
  `SubjectID` INT NOT NULL DEFAULT 0,
  `ExamUID` VARCHAR(255) NULL,
  PRIMARY KEY (`ID`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `fsconnect_client_info` (
  `PCUid` VARCHAR(128) NOT NULL,
  `PCHostName` VARCHAR(255) NULL,
  `PCIP` VARCHAR(255) NULL,
  `PCOS` VARCHAR(255) NULL,
  `PreviousVersion` VARCHAR(255) NULL,
  `Version` VARCHAR(255) NULL,
  `VersionUpdateTime` DATETIME(3) NULL,
  `CreatedTime` DATETIME(3) NULL,
  `UpdateTime` DATETIME(3) NULL,
  `UserID` INT NOT NULL DEFAULT 0,
  `UserAccount` VARCHAR(255) NULL,
  PRIMARY KEY (`PCUid`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `fsconnect_version` (
  `version` VARCHAR(255) NULL,
  `release_date` VARCHAR(255) NULL,
  `created_at` DATETIME(3) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `sessions` (
  `session_id` VARCHAR(128) NOT NULL,
  `expires` DATETIME(3) NULL,
  `created_at` TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
  `updated_at` TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  `data` LONGTEXT NULL,
  PRIMARY KEY (`session_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- The Mirth gateway's tables (023 Dtos: Doctor, EmrMessage, EmrMessageAdditionalField, VelmetecResult).
CREATE TABLE IF NOT EXISTS `gateway_velmetec_doctor` (
  `uid` VARCHAR(255) NOT NULL,
  `active` TINYINT(1) NULL,
  `origin` VARCHAR(255) NULL,
  `update_date` DATETIME(3) NULL,
  `emr_message_id` VARCHAR(255) NULL,
  `name` VARCHAR(255) NULL,
  PRIMARY KEY (`uid`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `gateway_velmetec_emr_message` (
  `uid` VARCHAR(255) NOT NULL,
  `active` TINYINT(1) NULL,
  `origin` VARCHAR(255) NULL,
  `update_date` DATETIME(3) NULL,
  `emr_message_id` VARCHAR(255) NULL,
  `event` VARCHAR(255) NULL,
  `type` VARCHAR(255) NULL,
  `raw_message` LONGTEXT NULL,
  `sending_application` VARCHAR(255) NULL,
  PRIMARY KEY (`uid`),
  KEY `IX_gateway_velmetec_emr_message_emr_message_id` (`emr_message_id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `gateway_velmetec_emr_message_additional_fields` (
  `emr_message_id` VARCHAR(255) NOT NULL,
  `segment` VARCHAR(255) NOT NULL,
  `value` LONGTEXT NULL,
  PRIMARY KEY (`emr_message_id`, `segment`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `gateway_velmetec_velmetec_result` (
  `uid` VARCHAR(255) NOT NULL,
  `active` TINYINT(1) NULL,
  `origin` VARCHAR(255) NULL,
  `update_date` DATETIME(3) NULL,
  `emr_message_id` VARCHAR(255) NULL,
  `cap` INT NULL,
  `elasticity` DECIMAL(19,2) NULL,
  `ExamUID` VARCHAR(255) NULL,
  `exam_date` VARCHAR(255) NULL,
  `exam_file_name` VARCHAR(255) NULL,
  `indication` LONGTEXT NULL,
  `is_sent` TINYINT(1) NULL,
  `referring_physician` VARCHAR(255) NULL,
  `velmetec` VARCHAR(255) NULL,
  `patient_pid_patient` VARCHAR(255) NULL,
  `patient_sending_application` VARCHAR(255) NULL,
  `worklist_uid` VARCHAR(255) NULL,
  PRIMARY KEY (`uid`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

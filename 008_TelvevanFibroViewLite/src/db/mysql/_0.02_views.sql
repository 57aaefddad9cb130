-- Main database, version 0: the views the services read (BatchProcessDataView for batch score reports,
-- DataManagementview and DataBoardView for data management and PPE exams, patient and examview for the
-- patient routes and the subjects of clinical studies).

-- One row per score calculation record, with the exam's institution and device.
CREATE OR REPLACE VIEW `BatchProcessDataView` AS
SELECT
  CAST(r.ID AS CHAR) AS RecordID,
  r.ExamUID AS ExamUid,
  r.WorklistUid AS WorklistUid,
  e.InstitutionId AS InstitutionId,
  CAST(r.PatientID AS CHAR) AS PatientId,
  e.DeviceSerialNumber AS Device,
  r.ReportStatus AS ScoreReportStatus,
  r.CreateTime AS CreateTime
FROM score_calculation_record r
LEFT JOIN exam e ON e.ExamUID = r.ExamUID
WHERE r.IsDelete = 0;

-- One row per exam with its patient, worklist, PPE key and the values of its newest score record
-- (lab values by MedicalIndexIllustrateEnum id, scores by ScoreIllustrateEnum id).
CREATE OR REPLACE VIEW `DataManagementview` AS
SELECT
  e.WorklistUid AS WorklistUid,
  e.ESUID AS ESUID,
  e.FirstName AS FirstName,
  e.LastName AS LastName,
  p.DateOfBirth AS DateofBirth,
  e.Gender AS Gender,
  e.Code AS Code,
  e.Height AS Height,
  e.Weight AS Weight,
  e.ExamUID AS ExamUid,
  e.ExamType AS ExamType,
  e.StiffnessMedianValue AS StiffnessMedianValue,
  e.EnhancedCapMean AS EnhancedCapMean,
  e.DeviceSerialNumber AS DeviceSerialNumber,
  e.Timestamp AS Timestamp,
  e.Source AS Source,
  e.Operator AS Operator,
  p.DsPatientUid AS Dspatientuid,
  p.HospitalCardNo AS HospitalcardNo,
  p.AeraCode AS AeraCode,
  p.AeraName AS AeraName,
  w.Active AS Active,
  w.Origin AS Origin,
  w.MessageId AS Messageid,
  w.Comment AS Comment,
  w.EmrMessageId AS Emrmessageid,
  w.IsArrived AS Isarrived,
  w.Status AS Status,
  w.TimeArrival AS Timearrival,
  w.TimeBegin AS Timebegin,
  w.TimeEnd AS Timeend,
  e.PatientId AS Patientid,
  w.InPatientNo AS InPatientNo,
  w.OutPatientNo AS OutPatientNo,
  w.BedNo AS BedNo,
  w.PatientType AS PatientType,
  w.ApplyDeptCode AS ApplyDeptCode,
  w.ApplyDeptName AS ApplyDeptName,
  w.ApplyDocNo AS ApplyDocNo,
  w.ApplyDocName AS ApplyDocName,
  w.OpDeptName AS OpDeptName,
  w.OpDeptCode AS OpDeptCode,
  w.OperatorNo AS OperatorNo,
  e.IsDeleted AS IsDeleted,
  e.Date AS Date,
  e.Indication AS Indication,
  e.CAPIQR AS CAPIQR,
  e.StiffnessIQRValue AS StiffnessIQRValue,
  COALESCE(e.IsEnhancedAlgorithm, 0) AS IsEnhancedAlgorithm,
  e.EnhancedCapSD AS EnhancedCapSD,
  e.CAPMedian AS CAPMedian,
  p.Height AS PatientHeight,
  p.Weight AS PatientWeight,
  e.ReferringPhysician AS ReferringPhysician,
  COALESCE(e.Organ, 0) AS ExamOrgan,
  (SELECT v.Result FROM score_medicalIndex_value v JOIN score_calculation_record r ON r.ID = v.ScoreCalRecordID
    WHERE r.ExamUID = e.ExamUID AND r.IsDelete = 0 AND v.MedicalIllustrateID = 1 ORDER BY r.ID DESC LIMIT 1) AS AST,
  (SELECT v.Result FROM score_medicalIndex_value v JOIN score_calculation_record r ON r.ID = v.ScoreCalRecordID
    WHERE r.ExamUID = e.ExamUID AND r.IsDelete = 0 AND v.MedicalIllustrateID = 2 ORDER BY r.ID DESC LIMIT 1) AS ALT,
  (SELECT v.Result FROM score_medicalIndex_value v JOIN score_calculation_record r ON r.ID = v.ScoreCalRecordID
    WHERE r.ExamUID = e.ExamUID AND r.IsDelete = 0 AND v.MedicalIllustrateID = 5 ORDER BY r.ID DESC LIMIT 1) AS ALB,
  (SELECT v.Result FROM score_medicalIndex_value v JOIN score_calculation_record r ON r.ID = v.ScoreCalRecordID
    WHERE r.ExamUID = e.ExamUID AND r.IsDelete = 0 AND v.MedicalIllustrateID = 4 ORDER BY r.ID DESC LIMIT 1) AS TBIL,
  (SELECT v.Result FROM score_medicalIndex_value v JOIN score_calculation_record r ON r.ID = v.ScoreCalRecordID
    WHERE r.ExamUID = e.ExamUID AND r.IsDelete = 0 AND v.MedicalIllustrateID = 3 ORDER BY r.ID DESC LIMIT 1) AS PLT,
  (SELECT c.Result FROM score_calculation c JOIN score_calculation_record r ON FIND_IN_SET(c.ID, r.CalculationIds) > 0
    WHERE r.ExamUID = e.ExamUID AND r.IsDelete = 0 AND c.IllustrateID = 1 ORDER BY r.ID DESC LIMIT 1) AS FAST,
  (SELECT c.Result FROM score_calculation c JOIN score_calculation_record r ON FIND_IN_SET(c.ID, r.CalculationIds) > 0
    WHERE r.ExamUID = e.ExamUID AND r.IsDelete = 0 AND c.IllustrateID = 2 ORDER BY r.ID DESC LIMIT 1) AS AMAP,
  (SELECT c.Result FROM score_calculation c JOIN score_calculation_record r ON FIND_IN_SET(c.ID, r.CalculationIds) > 0
    WHERE r.ExamUID = e.ExamUID AND r.IsDelete = 0 AND c.IllustrateID = 3 ORDER BY r.ID DESC LIMIT 1) AS FIB4,
  (SELECT c.Result FROM score_calculation c JOIN score_calculation_record r ON FIND_IN_SET(c.ID, r.CalculationIds) > 0
    WHERE r.ExamUID = e.ExamUID AND r.IsDelete = 0 AND c.IllustrateID = 4 ORDER BY r.ID DESC LIMIT 1) AS Agile3,
  (SELECT c.Result FROM score_calculation c JOIN score_calculation_record r ON FIND_IN_SET(c.ID, r.CalculationIds) > 0
    WHERE r.ExamUID = e.ExamUID AND r.IsDelete = 0 AND c.IllustrateID = 5 ORDER BY r.ID DESC LIMIT 1) AS Agile4,
  p.Contact AS Contact,
  pe.PpekeyUId AS PpekeyUId
FROM exam e
LEFT JOIN fsconnect_patient p ON p.ID = e.PatientId
LEFT JOIN fsconnect_worklist w ON w.Uid = e.WorklistUid
LEFT JOIN ppe_exam pe ON pe.ExamUId = e.ExamUID;

-- The data board's rows (DataManagementController.QueryByTime): the same rows as DataManagementview.
CREATE OR REPLACE VIEW `DataBoardView` AS
SELECT * FROM DataManagementview;

-- The patients under the name the patient routes (PatientApiController GetByIds, Delete) and Subject.Patient use.
CREATE OR REPLACE VIEW `patient` AS
SELECT * FROM fsconnect_patient;

-- One row per exam filed under a subject (subjectexam), with the subject's ID as SubjectID (Subject.Exams).
-- exam's own SubjectId column (the subject code from the exam file) gives way to it: one name, one column.
CREATE OR REPLACE VIEW `examview` AS
SELECT
  e.ExamUID, e.ESUID, e.FirstName, e.LastName, e.DateOfBirthValue, e.Gender, e.Code, e.Height, e.Weight,
  e.PatientPositioning, e.OptimalPositionFinding, e.AxillaryLine, e.IntercostaleSpace,
  e.NarrowIntercostalSpace, e.ThickPanniculus, e.SuboptimalUltrasound, e.MajorVascularStructures,
  e.AppropriateFastingConditions, e.ReferringPhysician, e.InstitutionId, e.Date, e.ExamType,
  e.StiffnessMedianValue, e.StiffnessIQRValue, e.CAPMedian, e.CAPIQR, e.ShearWaveSpeedMedian,
  e.NumberOfMeasureTotal, e.NumberOfMeasureValid, e.DeviceSerialNumber, e.DeviceModel, e.InstitutionName,
  e.Timestamp, e.Source, e.PatientId, e.Comments, e.ContactNumber, e.Operator, e.ProbeName, e.ProbeModel,
  e.ProbeSerialNumber, e.ProbeCalibrationStatus, e.ProbeCalibrationDate, e.Indication, e.ReportStatus,
  e.IsDeleted, e.USImages, e.Ast, e.AstDate, e.Fast, e.FastDate, e.IsEnhancedAlgorithm, e.EnhancedCapProgress,
  e.EnhancedCapMean, e.EnhancedCapSD, e.WorklistUid, e.OutPatientCode, e.InPatientCode, e.BedCode, e.ApplyDept,
  e.ExamDept, e.HasBModeCaptured, e.StudyCode, e.Organ, e.OperatingUser, e.CheckDoctor, e.CheckDoctorNo,
  e.ReportIndication, e.ExamPPEUID, e.ExamDuration, e.IQRMedian,
  se.SubjectID AS SubjectID
FROM subjectexam se
JOIN exam e ON e.ExamUID = se.ExamUID;

/*
 * Data shapes for score results and their medical index inputs: a per-record score view, a
 * calculator record with chosen score types and per-index results, and request models that add or
 * edit one index value or ask for index types by score type. None of them holds logic, and every
 * list member starts empty.
 */
using System;
using System.Collections.Generic;

namespace Telvevan.Core.Data
{
    public class PatientScoreViewModel
    {
        public double? LSM { get; set; }

        public double? CAP { get; set; }

        public double? FIB4 { get; set; }

        public double? FAST { get; set; }

        public double? AMAP { get; set; }

        public double? AGILE3 { get; set; }

        public double? AGILE4 { get; set; }

        /// <summary>
        /// Starts as an empty list, so callers can append pairs without a null check.
        /// </summary>
        public List<KeyValue<ScoreIllustrateEnum, double>> ScoreResult { get; set; } = new List<KeyValue<ScoreIllustrateEnum, double>>();

        public int RecordID { get; set; }

        public DateTime DateTime { get; set; }

        public int? Age { get; set; }

        public Gender? Gender { get; set; }

        public bool? DM { get; set; }

        /// <summary>
        /// Non-nullable, so an unset instance reads as the enum's default value.
        /// </summary>
        public ReportStatus ReportStatus { get; set; }

        public string WorklistUid { get; set; }
    }

    /// <summary>
    /// Same score fields as the view model, plus a nullable score time, the chosen score types and
    /// per-medical-index results.
    /// </summary>
    public class ScoreCaculatorRecordModel
    {
        public double? LSM { get; set; }

        public double? CAP { get; set; }

        public double? FIB4 { get; set; }

        public double? FAST { get; set; }

        public double? AMAP { get; set; }

        public double? AGILE3 { get; set; }

        public double? AGILE4 { get; set; }

        public DateTime? ScoreTime { get; set; }

        public List<ScoreIllustrateEnum> ScoreTypeList { get; set; } = new List<ScoreIllustrateEnum>();

        public List<ScoreMedicalIndexValueRes> ScoreDetail { get; set; } = new List<ScoreMedicalIndexValueRes>();
    }
    public class ScoreMedicalIndexValueRes
    {
        public MedicalIndexIllustrateEnum MedicalType { get; set; }

        public double Result { get; set; }
    }
    /// <summary>
    /// Add request that ties a result and notes to a medical illustrate ID and a patient ID.
    /// </summary>
    public class ScoreMedicalIndexValueReq
    {
        public int MedicalIllustrateID { get; set; }

        public int PatientID { get; set; }

        public double Result { get; set; }

        public string Notes { get; set; }
    }

    /// <summary>
    /// Edit request that carries only the value's ID plus its new result and notes.
    /// </summary>
    public class ScoreMedicalIndexValueEditReq
    {
        public int ID { get; set; }
        public double Result { get; set; }

        public string Notes { get; set; }
    }

    public class MedicTypeByScoreTypeReq
    {
        public List<ScoreIllustrateEnum> ScoreTypes { get; set; } = new List<ScoreIllustrateEnum>();
    }
}

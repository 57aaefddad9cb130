/*
 * Maps a row of the ExamInfo table with Dapper.Contrib, using UID as the caller-supplied key.
 * Measurement values are held as text, and the exam, creation and modification times are held as
 * DateTime. Clone copies every property by hand into a new instance. All the properties are
 * strings, DateTimes or a bool, so the copy shares nothing mutable with the original.
 */
using Dapper.Contrib.Extensions;
using System;

namespace Telvevan.FibroViewLite.Data
{
    [Table("ExamInfo")]
    public class ExamInfo : ICloneable
    {
        [ExplicitKey]
        public string UID { get; set; }
        public string SourceFile { get; set; }
        public string PatientName { get; set; }       
        public string Institution { get; set; }
        public string PhysicianName { get; set; }
        public string PhysicianCode { get; set; }       
        public string Comment { get; set; }
        public string Title { get; set; }
        public DateTime ExamDate { get; set; }        
        public string StiffnessMedian { get; set; }
        public string CAPMedian { get; set; }
        public string CAPIQR { get; set; }
        public string StiffnessIQR { get; set; }
        public string StiffnessIQRToMedian { get; set; }
        public string ValidMeasurements { get; set; }
        public string Operator { get; set; }
        public string ExamType { get; set; }
        public string PatientID { get; set; }
        public bool WithOriginalId { get; set; }
        public string FileData { get; set; }



        public DateTime CreatedTime { get; set; }
        public DateTime LastModifiedTime { get; set; }

        /// <summary>
        /// Each property is listed explicitly, so a property added to the class is not copied until
        /// it is also added here.
        /// </summary>
        public object Clone()
        {
            return new ExamInfo()
            {
                UID = this.UID,
                SourceFile = this.SourceFile,
                PatientName = this.PatientName,               
                Institution = this.Institution,
                PhysicianName = this.PhysicianName,
                PhysicianCode = this.PhysicianCode,
                Comment = this.Comment,
                Title = this.Title,
                ExamDate = this.ExamDate,                
                StiffnessMedian = this.StiffnessMedian,
                CAPMedian = this.CAPMedian,
                CAPIQR = this.CAPIQR,
                StiffnessIQR = this.StiffnessIQR,
                StiffnessIQRToMedian = this.StiffnessIQRToMedian,
                ValidMeasurements = this.ValidMeasurements,
                Operator = this.Operator,
                ExamType = this.ExamType,
                PatientID = this.PatientID,
                WithOriginalId = this.WithOriginalId,
                FileData = this.FileData,
                 CreatedTime = this.CreatedTime,
                 LastModifiedTime = this.LastModifiedTime
            };
        }
    }
}

/*
 * Copies an exam's data into one of several message types. Each public method creates an empty
 * message and passes it to ToMessageInternal, which fills the fields every variant shares, then
 * sets the fields specific to that variant. The TMsg : Message constraint means every variant
 * derives from Message, so the shared filler works for all of them. Patient demographics come from
 * the attached Patient when there is one, and from the exam's own fields otherwise.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using System;

namespace Telvevan.QRCode
{
    public static class ExamExtensions
    {
        public static Message ToMessage(this Exam exam)
        {
            // The plain Message gets only the shared fields.
            return ToMessageInternal<Message>(new Message(), exam);
        }

        public static MessageV7 ToMessageV7(this Exam exam)
        {
            var msg = ToMessageInternal<MessageV7>(new MessageV7(), exam);
            // Comparing to true maps a null flag to false, so only an explicit true sets enhanced
            // CAP.
            msg.IsEnhancedCAP = (exam.IsEnhancedAlgorithm == true);
            msg.CAPMean = exam.EnhancedCapMean;
            // Without a format, ToString() follows the current culture. A missing date on
            // whichever source is chosen leaves the string null.
            msg.PatientBirthDate = (exam.Patient != null) ? exam.Patient.DateOfBirth?.ToDateTime().ToString() : exam.DateOfBirth?.ToDateTime().ToString();
            // With no exam date, ExamDate stays null instead of throwing on the cast.
            msg.ExamDate = (exam.Date != null) ? ((DateTime)exam.Date).ToDateTime().ToString() : null;
            msg.CAPSD = exam.EnhancedCapSD;
            msg.EnhancedCapProgress = exam.EnhancedCapProgress;
            msg.ReferenceId = exam.WorklistUid;
            msg.InstitutionId = exam.InstitutionId;
            msg.AuditECode = exam.CheckDoctorNo;

            int espass;
            // A null Patient or ESPass becomes an empty string, which fails to parse. In that
            // case, or for non-numeric text such as "A1", PatientESPass keeps its default; "12"
            // gives 12.
            if (Int32.TryParse(exam.Patient?.ESPass ?? string.Empty, out espass))
            {
                msg.PatientESPass = espass;
            }

            msg.Indication = exam.Indication;

            return msg;
        }

        public static MessageEx ToMessageEx(this Exam exam)
        {
            var msg = ToMessageInternal<MessageEx>(new MessageEx(), exam);
            msg.IsEnhancedCAP = (exam.IsEnhancedAlgorithm == true); //Nullable
            msg.CAPMean = exam.EnhancedCapMean;
            msg.CAPSD = exam.EnhancedCapSD;
            msg.EnhancedCapProgress = exam.EnhancedCapProgress;
            return msg;
        }

        /// <summary>
        /// Sets the same fields as ToMessageExExEx; unlike ToMessageV7, it sets no dates,
        /// Indication or AuditECode.
        /// </summary>
        public static MessageExEx ToMessageExEx(this Exam exam)
        {
            var msg = ToMessageInternal<MessageExEx>(new MessageExEx(), exam);
            msg.IsEnhancedCAP = (exam.IsEnhancedAlgorithm == true);
            msg.CAPMean = exam.EnhancedCapMean;
            msg.CAPSD = exam.EnhancedCapSD;
            msg.EnhancedCapProgress = exam.EnhancedCapProgress;
            msg.ReferenceId = exam.WorklistUid;
            msg.InstitutionId = exam.InstitutionId;
            int espass;
            if (Int32.TryParse(exam.Patient?.ESPass ?? string.Empty, out espass))
            {
                msg.PatientESPass = espass;
            }
            return msg;
        }

        /// <summary>
        /// Returns the same instance it receives, so each caller can keep setting variant fields on
        /// the typed result.
        /// </summary>
        private static TMsg ToMessageInternal<TMsg>(TMsg msg, Exam exam) where TMsg : Message
        {
            msg.AppropriateFastingConditions = exam.AppropriateFastingConditions;
            msg.CAPIQR = exam.CAPIQR;
            msg.CAPMedian = exam.CAPMedian;
            msg.Code = exam.Code;
            // Caps Comments at 40 characters before storing them.
            msg.Comments = TruncateString(exam.Comments, 40);
            msg.ContactNumber = exam.ContactNumber;
            msg.DeviceModel = exam.DeviceModel;
            msg.DeviceSerialNumber = exam.DeviceSerialNumber;
            // An explicit exam type wins. Otherwise only a Liver organ maps to USA; any other
            // organ, or both values null, leaves ExamType at its default.
            if (exam.ExamType != null)
            {
                msg.ExamType = (ExamType)exam.ExamType;
            }
            else if (exam.Organ != null)
            {
                if (exam.Organ == Organ.Liver)
                {
                    msg.ExamType = ExamType.USA;
                }
            }
            // When a Patient is attached, its values are used even if they are null; the exam's
            // own fields are only the fallback.
            msg.FirstName = (exam.Patient == null) ? exam.FirstName : exam.Patient.FirstName;
            msg.Gender = (exam.Patient == null) ? exam.Gender : exam.Patient.Gender;
            msg.Height = (exam.Patient == null) ? exam.Height : exam.Patient.Height;
            msg.LastName = (exam.Patient == null) ? exam.LastName : exam.Patient.LastName;
            msg.MajorVascularStructures = exam.MajorVascularStructures;
            msg.NarrowIntercostalSpace = exam.NarrowIntercostalSpace;
            msg.NumberOfMeasureTotal = exam.NumberOfMeasureTotal;
            msg.NumberOfMeasureValid = exam.NumberOfMeasureValid;
            msg.OptimalPositionFinding = exam.OptimalPositionFinding;
            msg.PatientPositioning = exam.PatientPositioning;
            msg.ReferringPhysician = exam.ReferringPhysician;
            msg.ShearWaveSpeedMedian = exam.ShearWaveSpeedMedian;
            msg.StiffnessIQRValue = exam.StiffnessIQRValue;
            msg.StiffnessMedianValue = exam.StiffnessMedianValue;
            msg.SuboptimalUltrasound = exam.SuboptimalUltrasound;
            msg.ThickPanniculus = exam.ThickPanniculus;
            msg.Weight = (exam.Patient == null) ? exam.Weight : exam.Patient.Weight;
            msg.ExamUID = exam.ExamUID;
            return msg;
        }

        public static MessageExExEx ToMessageExExEx(this Exam exam)
        {
            var msg = ToMessageInternal<MessageExExEx>(new MessageExExEx(), exam);
            msg.IsEnhancedCAP = (exam.IsEnhancedAlgorithm == true);
            msg.CAPMean = exam.EnhancedCapMean;
            msg.CAPSD = exam.EnhancedCapSD;
            msg.EnhancedCapProgress = exam.EnhancedCapProgress;
            msg.ReferenceId = exam.WorklistUid;
            msg.InstitutionId = exam.InstitutionId;
            int espass;
            if (Int32.TryParse(exam.Patient?.ESPass ?? string.Empty, out espass))
            {
                msg.PatientESPass = espass;
            }
            return msg;
        }

        /// <summary>
        /// A null value stays null, because null?.Length &gt; length is false. A 45-character
        /// string returns its first 40 characters, and a 40-character string is returned unchanged.
        /// </summary>
        private static string TruncateString(string value, int length) => value?.Length > length ? value.Substring(0, length) : value;
    }
}

/*
 * Builds device-report message objects from an Exam, with one public extension method per message
 * format. Each method hands a fresh message to ToMessageInternal, which copies the fields shared
 * by every format and returns that same instance typed as passed, then adds its own fields.
 * ToMessageEx adds only the enhanced CAP values. ToMessageExEx and ToMessageExExEx also copy the
 * worklist reference, the institution and a parsed ESPass. ToMessageV7 and ToMessageV8 further add
 * birth date, exam date, audit code and indication. Patient details come from the linked Patient
 * record when one exists, otherwise from the exam's own copies.
 */
using System;
using Telvevan.Core;
using Telvevan.Core.Data;

namespace Telvevan.Business.Report
{
  public static class ExamExtensions
  {
    /// <summary>
    /// TruncateString cuts comment text longer than this many characters to this length before it
    /// goes into the message.
    /// </summary>
    private const int MAX_COMMENT_LENGTH = 40;

    /// <summary>
    /// Convert exam to Message V5 Only
    /// </summary>
    /// <param name="exam">The exam.</param>
    /// <returns></returns>
    public static Message ToMessage(this Exam exam)
    {
      return ToMessageInternal(new Message(), exam);
    }

    /// <summary>
    /// Convert exam to Message Extended including CAP value. Use from V7 to v8 FW version
    /// </summary>
    /// <param name="exam">The exam.</param>
    /// <returns></returns>
    public static MessageV8 ToMessageV8(this Exam exam)
    {
      MessageV8 msgV8 = ToMessageInternal(new MessageV8(), exam);

      // Only a value equal to true sets the flag; false or an unset value both give false.
      msgV8.IsEnhancedCAP = (exam.IsEnhancedAlgorithm == true);
      msgV8.CAPMean = exam.EnhancedCapMean;
      // The linked Patient wins when present, even if its DateOfBirth is empty: the result is then
      // null and the exam's own DateOfBirth is not consulted. The exam's date is used only when
      // Patient is null.
      msgV8.PatientBirthDate = (exam.Patient != null)
          ? (exam.Patient.DateOfBirth.HasValue ? exam.Patient.DateOfBirth.GetValueOrDefault().ToDateTime().ToString() : null)
          : (exam.DateOfBirth.HasValue ? exam.DateOfBirth.GetValueOrDefault().ToDateTime().ToString() : null);
      msgV8.ExamDate = exam.Date.HasValue ? exam.Date.Value.ToDateTime().ToString() : (string)null;
      msgV8.CAPSD = exam.EnhancedCapSD;
      msgV8.EnhancedCapProgress = exam.EnhancedCapProgress;
      msgV8.ReferenceId = exam.WorklistUid;
      msgV8.InstitutionId = exam.InstitutionId;
      msgV8.AuditECode = exam.CheckDoctorNo;

      int intVal;
      // A missing Patient or ESPass becomes an empty string, so TryParse simply fails. On any
      // failed parse, such as "A12", PatientESPass keeps what the new message held, while "12"
      // sets it to 12.
      if (int.TryParse(exam.Patient?.ESPass ?? string.Empty, out intVal))
      {
        msgV8.PatientESPass = intVal;
      }

      msgV8.Indication = exam.Indication;

      return msgV8;
    }

    /// <summary>
    /// Convert exam to Message Extended including CAP value. Use from V7 to v7 FW version
    /// </summary>
    /// <param name="exam">The exam.</param>
    /// <returns></returns>
    public static MessageV7 ToMessageV7(this Exam exam)
    {
      // Sets the same extra fields, from the same sources, as ToMessageV8.
      MessageV7 msgV7 = ToMessageInternal(new MessageV7(), exam);

      msgV7.IsEnhancedCAP = (exam.IsEnhancedAlgorithm == true);
      msgV7.CAPMean = exam.EnhancedCapMean;
      msgV7.PatientBirthDate = (exam.Patient != null)
          ? (exam.Patient.DateOfBirth.HasValue ? exam.Patient.DateOfBirth.GetValueOrDefault().ToDateTime().ToString() : null)
          : (exam.DateOfBirth.HasValue ? exam.DateOfBirth.GetValueOrDefault().ToDateTime().ToString() : null);
      msgV7.ExamDate = exam.Date.HasValue ? exam.Date.Value.ToDateTime().ToString() : (string)null;
      msgV7.CAPSD = exam.EnhancedCapSD;
      msgV7.EnhancedCapProgress = exam.EnhancedCapProgress;
      msgV7.ReferenceId = exam.WorklistUid;
      msgV7.InstitutionId = exam.InstitutionId;
      msgV7.AuditECode = exam.CheckDoctorNo;

      int intVal;
      if (int.TryParse(exam.Patient?.ESPass ?? string.Empty, out intVal))
      {
        msgV7.PatientESPass = intVal;
      }

      msgV7.Indication = exam.Indication;

      return msgV7;
    }


    /// <summary>
    /// Convert exam to Message Extended including CAP value
    /// </summary>
    /// <param name="exam">The exam.</param>
    /// <returns></returns>
    public static MessageEx ToMessageEx(this Exam exam)
    {
      // Unlike the other extended formats, this copies no reference, institution or ESPass fields.
      MessageEx msgEx = ToMessageInternal(new MessageEx(), exam);
      msgEx.IsEnhancedCAP = (exam.IsEnhancedAlgorithm == true);
      msgEx.CAPMean = exam.EnhancedCapMean;
      msgEx.CAPSD = exam.EnhancedCapSD;
      msgEx.EnhancedCapProgress = exam.EnhancedCapProgress;
      return msgEx;
    }

    /// <summary>
    /// Convert exam to MessageExEx including ReferenceId and Check algorithm
    /// </summary>
    /// <param name="exam">The exam.</param>
    /// <returns></returns>
    public static MessageExEx ToMessageExEx(this Exam exam)
    {
      MessageExEx msgEx = ToMessageInternal(new MessageExEx(), exam);
      msgEx.IsEnhancedCAP = (exam.IsEnhancedAlgorithm == true);
      msgEx.CAPMean = exam.EnhancedCapMean;
      msgEx.CAPSD = exam.EnhancedCapSD;
      msgEx.EnhancedCapProgress = exam.EnhancedCapProgress;
      msgEx.ReferenceId = exam.WorklistUid;
      msgEx.InstitutionId = exam.InstitutionId;

      int intVal;
      if (int.TryParse(exam.Patient?.ESPass ?? string.Empty, out intVal))
      {
        msgEx.PatientESPass = intVal;
      }

      return msgEx;
    }


    /// <summary>
    /// The generic parameter lets each caller pass its own subclass and get it back typed, so it
    /// can set format-specific properties without a cast; the instance passed in is filled and
    /// returned.
    /// </summary>
    private static TMsg ToMessageInternal<TMsg>(TMsg msg, Exam exam) where TMsg : Message
    {
      msg.AppropriateFastingConditions = exam.AppropriateFastingConditions;
      msg.CAPIQR = exam.CAPIQR;
      msg.CAPMedian = exam.CAPMedian;
      msg.Code = exam.Code;
      msg.Comments = exam.Comments.TruncateString(MAX_COMMENT_LENGTH);
      msg.ContactNumber = exam.ContactNumber;
      msg.DeviceModel = exam.DeviceModel;
      msg.DeviceSerialNumber = exam.DeviceSerialNumber;

      // An explicit ExamType takes priority. Otherwise an Organ of Pancreas sets
      // ExamType.Pancreas, and any other organ or no organ leaves ExamType as the new message had
      // it.
      if (exam.ExamType != null)
      {
        msg.ExamType = exam.ExamType;
      }
      else if (exam.Organ != null)
      {
        if (exam.Organ.Value == Organ.Pancreas)
        {
          msg.ExamType = ExamType.Pancreas;
        }
      }

      // Each personal field is chosen separately: with a linked Patient, its values are used even
      // when empty and the exam's copies are ignored.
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


    /// <summary>
    /// Convert exam to Message Extended including CAP value
    /// </summary>
    /// <param name="exam">The exam.</param>
    /// <returns></returns>
    public static MessageExExEx ToMessageExExEx(this Exam exam)
    {
      // Copies the same extra fields as ToMessageExEx.
      MessageExExEx msgExEx = ToMessageInternal(new MessageExExEx(), exam);
      msgExEx.IsEnhancedCAP = (exam.IsEnhancedAlgorithm == true);
      msgExEx.CAPMean = exam.EnhancedCapMean;
      msgExEx.CAPSD = exam.EnhancedCapSD;
      msgExEx.EnhancedCapProgress = exam.EnhancedCapProgress;
      msgExEx.ReferenceId = exam.WorklistUid;
      msgExEx.InstitutionId = exam.InstitutionId;

      int intVal;
      if (int.TryParse(exam.Patient?.ESPass ?? string.Empty, out intVal))
      {
        msgExEx.PatientESPass = intVal;
      }

      return msgExEx;
    }

    private static string TruncateString(this string value, int length)
    {
      // Null or empty strings, and strings no longer than length, come back unchanged; a
      // 55-character value keeps its first 40 characters when length is 40.
      if (!string.IsNullOrEmpty(value) && value.Length > length)
      {
        return value.Substring(0, length);
      }

      return value;
    }
  }
}

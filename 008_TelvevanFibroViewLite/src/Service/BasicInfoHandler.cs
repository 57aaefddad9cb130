/*
 * Reads the ExamReport.xml entry of an exam archive into an Exam and puts it on the shared
 * LoadContext. Handle filters on the current zip entry, parses the XML and calls MapExam, which
 * reads Patient and Institution under the root and the Exam element with its nested sections.
 * MapExam uses the TryParse helpers, so a missing, empty or unparsable value becomes null.
 * Exceptions from parsing or mapping are appended to context.Errors instead of propagating.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Telvevan.FibroViewLite.Service
{
    //头部基础数据读取
    public class BasicInfoHandler : ZipExamHandler
    {
        /// <summary>
        /// The constant is ExamReport.xml; ZipEntry.Name includes any folder path, so an entry
        /// stored inside a folder does not match it.
        /// </summary>
        public const string ExamReport = nameof(ExamReport) + ".xml";
        public override HandlerType Type => HandlerType.ZipEntryLoader;

        /// <summary>
        /// Acts only on the ExamReport.xml entry, matched case-insensitively; parse errors are
        /// collected in the context rather than thrown.
        /// </summary>
        public override async Task Handle(LoadContext context)
        {
            // A missing zip file or entry, or any other entry name, returns without touching
            // context.Exam or context.Errors.
            if (context.ZipFile == null || context.CurrentZipEntry == null
                || !string.Equals(context.CurrentZipEntry.Name, ExamReport, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            try
            {
                // Malformed XML throws here and goes to the catch below, leaving context.Exam
                // unchanged.
                var doc = XDocument.Load(context.ZipFile.GetInputStream(context.CurrentZipEntry));
                var exam = MapExam(doc, context.Errors);
                
                // Records only the archive file name, not its folder.
                exam.Source = Path.GetFileName(context.FileName);
                // context.Exam is set even when MapExam recorded an error, because MapExam returns
                // its partly filled Exam rather than throwing.
                context.Exam = exam;
            }
            catch (Exception err)
            {
                context.Errors.Add(err);
            }
        }


        /// <summary>
        /// 从xml提取登记信息
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        private Exam MapExam(XDocument doc, List<Exception> errors)
        {
            // Created before the try so it can be returned with the fields set before any
            // exception; fields after a failing one keep their defaults.
            Exam exam = new Exam();
            try
            {
                // Patient
                var patientElement = doc.Root.Element("Patient");

                // String fields become null when their child element is missing, and an empty
                // element gives an empty string.
                if (patientElement != null)
                {
                    exam.Code = patientElement.Element("Code")?.Value;
                    exam.FirstName = patientElement.Element("Firstname")?.Value;
                    exam.LastName = patientElement.Element("Lastname")?.Value;
                    exam.ESUID = patientElement.Element("ESUID")?.Value;
                    exam.ReferringPhysician = patientElement.Element("ReferringPhysician")?.Value;
                    exam.Gender = TryParseEnum<Gender>(patientElement.Element("Gender"));
                    // Birthdate is parsed with the current culture, and an unparsable value leaves
                    // DateOfBirthValue unset without recording an error.
                    if (patientElement.Element("Birthdate") != null
                        && DateTime.TryParse(patientElement.Element("Birthdate").Value, out DateTime birthday))
                    {
                        // Stored as whole days from 2000-01-01; for example, 2001-01-01 gives 366,
                        // and earlier births give negative values.
                        exam.DateOfBirthValue = (birthday - _2000).Days;
                    }
                }

                // Institution
                var institution = doc.Root.Element("Institution");
                if (institution != null)
                {
                    exam.InstitutionName = institution.Element("Name")?.Value;
                }

                // Exam
                var examElement = doc.Root.Element("Exam");
                if (examElement != null)
                {
                    exam.ExamUID = examElement.Element("ExamUID")?.Value;
                    exam.ExamType = TryParseEnum<ExamType>(examElement.Element("ExamType"));
                    exam.Operator = examElement.Element("Operator")?.Value;
                    // The time is read as local time and then converted to UTC.
                    if (DateTime.TryParse(examElement.Element("Date")?.Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal, out DateTime date))
                    {
                        // A missing Date passes null to TryParse, which returns false, so
                        // exam.Date keeps its default; a text carrying its own offset is converted
                        // by that offset instead of as local time.
                        exam.Date = date;
                    }

                    exam.Indication = examElement.Element("Indication")?.Value;
                }

                // Device
                var device = examElement.Element("Device");
                if (device != null)
                {
                    exam.DeviceModel = device.Element("Model")?.Value;
                    exam.DeviceSerialNumber = device.Element("SerialNumber")?.Value;
                }

                // Probe
                var probe = examElement.Element("Probe");
                exam.ProbeName = probe?.Element("Name")?.Value;
                exam.ProbeModel = probe?.Element("Model")?.Value;
                exam.ProbeSerialNumber = probe?.Element("SerialNumber")?.Value;
                // A text without an offset is taken as local time before the shift to UTC; a
                // missing or unparsable date leaves ProbeCalibrationDate unset.
                if (DateTimeOffset.TryParse(probe?.Element("LastCalibrationDate")?.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTimeOffset offset))
                {
                    // offset.DateTime carries no offset; after AdjustToUniversal it holds the UTC
                    // time.
                    exam.ProbeCalibrationDate = offset.DateTime;
                }

                // Upper-cased with invariant rules, so ok, Ok and OK are all stored as OK.
                exam.ProbeCalibrationStatus = probe?.Element("CalibrationStatus")?.Value?.ToUpperInvariant();

                //Result
                var result = examElement.Element("Result");
                if (result != null)
                {
                    exam.ShearWaveSpeedMedian = TryParseDouble(result.Element("ShearWaveSpeedMedian"));
                    // CAP values use TryParseInt, so a decimal text such as 250.0 gives null, not
                    // 250.
                    exam.CAPMedian = TryParseInt(result.Element("CAPMedian"));
                    exam.CAPIQR = TryParseInt(result.Element("CAPIQR"));
                    // Stored as tenths of a unit, truncated toward zero: 7.25 becomes 72.
                    exam.StiffnessIQRValue = TryParseDouble(result.Element("StiffnessIQR")) is var iqr && iqr.HasValue ? (int?)(iqr.Value * 10) : null;
                    // The median follows the same tenths rule as the IQR, so 5.5 gives 55; a
                    // missing median stays null, not 0.
                    exam.StiffnessMedianValue = TryParseDouble(result.Element("StiffnessMedian")) is var median && median.HasValue ? (int?)(median.Value * 10) : null;
                    exam.NumberOfMeasureTotal = TryParseInt(result.Element("NumberOfMeasureTotal"));
                    exam.NumberOfMeasureValid = TryParseInt(result.Element("NumberOfMeasureValid"));
                }

                // Measurement conditions
                var measurementCondition = examElement.Element("MeasurementConditions");
                if (measurementCondition != null)
                {
                    // Flags are read with TryParseBool: true or false in any letter case give a
                    // value, while 1, 0 or yes give null.
                    exam.AppropriateFastingConditions = TryParseBool(measurementCondition.Element("AppropriateFastingConditions"));
                    exam.MajorVascularStructures = TryParseBool(measurementCondition.Element("MajorVascularStructures"));
                    exam.NarrowIntercostalSpace = TryParseBool(measurementCondition.Element("NarrowIntercostalSpace"));
                    // Reads either element name, preferring SuboptimalUltrasound when both can be
                    // parsed.
                    exam.SuboptimalUltrasound = TryParseBool(measurementCondition.Element("SuboptimalUltrasound")) ?? TryParseBool(measurementCondition.Element("SuboptimalUltrasoundSignal"));
                    exam.ThickPanniculus = TryParseBool(measurementCondition.Element("ThickAdiposePaniculus"));
                    exam.PatientPositioning = TryParseEnum<PatientPositioning>(measurementCondition.Element("PatientPositioning"));
                    exam.OptimalPositionFinding = TryParseEnum<OptimalPositionFinding>(measurementCondition.Element("OMPLF"));
                }
            }
            catch(Exception e)
            {
                errors.Add(e);
            }             
            return exam;
        }

        private static Nullable<T> TryParseEnum<T>(XElement element)
            where T : struct
        {
            // An empty element or an unknown value gives null; Enum.TryParse is case-sensitive
            // here and also accepts numeric strings.
            if (element != null
                && !element.IsEmpty
                && Enum.TryParse(element.Value, out T result1))
            {
                return result1;
            }

            return null;
        }

        /// <summary>
        /// A self-closing element is skipped by IsEmpty and one with empty text fails the parse, so
        /// both give null; the other helpers treat elements the same way.
        /// </summary>
        private static Nullable<bool> TryParseBool(XElement element)
        {
            if (element != null && !element.IsEmpty
                && bool.TryParse(element.Value, out bool result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Float with AllowThousands accepts exponents and comma group separators: 1,234.5 gives
        /// 1234.5 and 1e3 gives 1000.
        /// </summary>
        private static Nullable<double> TryParseDouble(XElement element)
        {
            // double.TryParse uses the invariant culture, so a dot is read as the decimal separator
            // whatever the machine's culture.
            if (element != null && !element.IsEmpty
                && double.TryParse(element.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Parsed with the current culture and integer style: a sign and surrounding white space
        /// are allowed, while a decimal point or group separator makes the result null.
        /// </summary>
        private static Nullable<int> TryParseInt(XElement element)
        {
            if (element != null && !element.IsEmpty
                && int.TryParse(element.Value, out int result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Base date for DateOfBirthValue; DateTime subtraction ignores Kind, so a parsed birthdate
        /// of any Kind is measured by its plain date and time.
        /// </summary>
        private static DateTime _2000 = new DateTime(2000, 1, 1);
    }
}

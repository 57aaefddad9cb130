/*
 * Fills an Excel template with one row per subject of a clinical study, comparing exams of the
 * FSPRO and 502TOUCH device models, and writes the workbook to an output stream. Render checks
 * that the data is a ClinicalStudy, picks the template path and stores any failure in
 * context.Error instead of throwing. ExportInternal opens the template with EPPlus, sets the title
 * and calls SetSubject for each subject. It then writes two LINEST array formulas over the mean
 * columns, recalculates and saves.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Data;
using OfficeOpenXml;
using OfficeOpenXml.Table;

namespace Telvevan.FibroViewLite.ClinicalResearch
{
    /// <summary>
    /// Compare exams of two Velmetec device models
    /// </summary>
    public class FsComparsionReportRenderer : IReportRenderer
    {
        /// <summary>
        /// Forms part of the fallback configuration key ReportRenderer.FsComparsion.template.
        /// </summary>
        private const string id = "FsComparsion";

        private IServiceContainer _container;
        public FsComparsionReportRenderer(IServiceContainer container)
        {
            _container = container;
        }

        public async Task Render(RendererContext context)
        {
            try
            {
                // The is check already rejects null; any data that is not a ClinicalStudy records
                // an error instead of throwing.
                if (context.Data != null && context.Data is ClinicalStudy)
                {
                    var options = context.Configuration.GetValue<ExportOptions>("options");
                    var study = context.Data as ClinicalStudy;

                    // A template set in the export options wins; otherwise the configured path is
                    // used.
                    var template = options?.Template ?? context.Configuration.GetStringValue("ReportRenderer." + id + ".template");

                    ExportInternal(context.Output, template, study);

                }
                else
                {
                    context.Error = new Exception("ClinicalStudy not found!");
                }
            }
            catch(Exception exc)
            {
                // Exceptions from reading the template or writing the output are returned through
                // context.Error, so callers must check it after awaiting.
                context.Error = exc;
            }
        }

        internal static void ExportInternal(System.IO.Stream output, string reportTemplate, ClinicalStudy study)
        {
            // The template must define the names Title, ELINEST and CAPLINEST and a worksheet
            // Report holding a table Report; the result goes to output, not back into the template
            // file.
            using (var excel = new ExcelPackage(new System.IO.FileInfo(reportTemplate)))
            {
                var title = excel.Workbook.Names["Title"];
                var ws = excel.Workbook.Worksheets["Report"];

                // set title
                title.Value = study.Code + " - " + study.Title;

                int count = study.Subjects.Count();
                var table = ws.Tables["Report"];
                // Rows are written from the table's start row downward, one per subject, in the
                // study's subject order.
                int start = table.Address.Start.Row;

                var row = start;

                foreach (var subject in study.Subjects)
                {
                    SetSubject(ws, subject, ref row);

                    row++;
                }

                // LINEST with const FALSE and stats TRUE fits column S (mean 502TOUCH stiffness)
                // against column Q (mean FSPRO stiffness) through the origin. With start 5 and 3
                // subjects the ranges are S5:S7 and Q5:Q7, and the results fill the ELINEST range.
                ws.Cells[excel.Workbook.Names["ELINEST"].Start.Address + ":" + excel.Workbook.Names["ELINEST"].End.Address].CreateArrayFormula(string.Format("LINEST(S{0}:S{1},Q{2}:Q{3},FALSE,TRUE)",
                    start, start + count - 1,
                    start, start + count - 1));

                // The same regression for CAP, column T against column R, fills the CAPLINEST
                // range.
                ws.Cells[excel.Workbook.Names["CAPLINEST"].Start.Address + ":" + excel.Workbook.Names["CAPLINEST"].End.Address].CreateArrayFormula(string.Format("LINEST(T{0}:T{1},R{2}:R{3},FALSE,TRUE)",
                    start, start + count - 1,
                    start, start + count - 1));

                // Calculate evaluates the formulas so their values exist before the columns are
                // fitted and the file is saved.
                ws.Calculate();

                // Columns A through W are auto-fitted with a minimum width of 10.
                ws.Cells["A:W"].AutoFitColumns(10);

                excel.Compression = CompressionLevel.BestSpeed;
                excel.SaveAs(output);
            }
        }

        /// <summary>
        /// Fills one row. Column A holds the code and B to D the date, device model and exam type
        /// of the earliest exam. E to P hold four groups of stiffness median, CAP median and date,
        /// and Q to T hold the two per-device means. A subject with no exams gets only its code.
        /// </summary>
        private static void SetSubject(ExcelWorksheet ws, Subject subject, ref int row)
        {
            int col = 1;

            // patient code
            ws.SetValue(row, col++, subject.Code);

            // first exam
            var firstExam = subject.Exams.OrderBy(e => e.Date).FirstOrDefault();
            if (firstExam != null)
            {
                ws.SetValue(row, col++, firstExam.Date?.ToLocalTime());
                ws.SetValue(row, col++, firstExam.DeviceModel);
                ws.SetValue(row, col++, firstExam.ExamType.ToString());

                // filter exams by devicemodel
                var fsexams = subject.Exams.OrderBy(e => e.Date).Where(e => e.DeviceModel == "FSPRO").ToArray();
                Core.Data.Exam fspreviouslast = null;
                Core.Data.Exam fslast = null;
                // fspreviouslast takes the earliest FSPRO exam and fslast the second earliest;
                // later FSPRO exams are not reported, and a single exam fills only the first slot.
                switch (fsexams.Length)
                {
                    case 0:
                        break;
                    case 1:
                        fspreviouslast = fsexams[0];
                        break;
                    default:
                        fspreviouslast = fsexams[0];
                        fslast = fsexams[1];
                        break;
                }

                var fsvctelast = subject.Exams.OrderBy(e => e.Date).Where(e => e.DeviceModel == "502TOUCH").ToArray();
                Core.Data.Exam touchpreviouslast = null;
                Core.Data.Exam touchlast = null;
                // The same slot rule applies to 502TOUCH exams.
                switch (fsvctelast.Length)
                {
                    case 0:
                        break;
                    case 1:
                        touchpreviouslast = fsvctelast[0];
                        break;
                    default:
                        touchpreviouslast = fsvctelast[0];
                        touchlast = fsvctelast[1];
                        break;
                }

                // fspreviouslast
                ws.SetValue(row, col++, fspreviouslast?.StiffnessMedian);
                ws.SetValue(row, col++, fspreviouslast?.CAPMedian);
                ws.SetValue(row, col++, fspreviouslast?.Date?.ToLocalTime());

                // fslast
                ws.SetValue(row, col++, fslast?.StiffnessMedian);
                ws.SetValue(row, col++, fslast?.CAPMedian);
                ws.SetValue(row, col++, fslast?.Date?.ToLocalTime());

                // touchpreviouslast
                ws.SetValue(row, col++, touchpreviouslast?.StiffnessMedian);
                ws.SetValue(row, col++, touchpreviouslast?.CAPMedian);
                ws.SetValue(row, col++, touchpreviouslast?.Date?.ToLocalTime());

                // touchlast
                ws.SetValue(row, col++, touchlast?.StiffnessMedian);
                ws.SetValue(row, col++, touchlast?.CAPMedian);
                ws.SetValue(row, col++, touchlast?.Date?.ToLocalTime());

                // mean FSLastE
                ws.SetValue(row, col++, (fspreviouslast?.StiffnessMedian + fslast?.StiffnessMedian) / 2);
                // Nullable arithmetic gives a mean only when both exams of the pair exist:
                // stiffness 6.0 and 8.0 give 7.0, while a missing second exam writes null.
                ws.SetValue(row, col++, (fspreviouslast?.CAPMedian + fslast?.CAPMedian) / 2);

                // mean FSVCTELast
                ws.SetValue(row, col++, (touchpreviouslast?.StiffnessMedian + touchlast?.StiffnessMedian) / 2);
                ws.SetValue(row, col++, (touchpreviouslast?.CAPMedian + touchlast?.CAPMedian) / 2);
            }
        }

        public bool IsSupport(Type type)
        {
            // Only the simple type name is compared, so a type named ClinicalStudy is accepted
            // from any namespace.
            if (type.Name == typeof(ClinicalStudy).Name)
            {
                return true;
            }
            return false;
        }
    }
}

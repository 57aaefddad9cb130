/*
 * Drives exam signatures, report rendering and publishing, and the report cache through the
 * business services of the shared BusinessHost. It then checks what publishing leaves behind:
 * database rows, files under the workspace report root, messages on _host.Channel and worklist
 * notifications. The publishing tests first create an exam tied to a worklist row with
 * NewExamWithWorklist, render the report with IFSScoreReportService, and hand the bytes to
 * IReportService. The collection report test builds CollectionReportService itself and does not
 * use the host.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Business.Service.Interface;
using Telvevan.Business.Service.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Enums;
using Xunit;

namespace Telvevan.Business.Tests
{
    /// <summary>Exam signatures, report rendering and publishing, and the report cache.</summary>
    public class ReportTests : IClassFixture<BusinessHost>
    {
        private readonly BusinessHost _host;
        public ReportTests(BusinessHost host) => _host = host;

        /// <summary>
        /// Inserts the worklist row with Status 0 by SQL, then creates the exam through
        /// IExamService with a fresh unique ExamUID that points at it. Publishing can then move
        /// both rows to their reported states.
        /// </summary>
        private async Task<Exam> NewExamWithWorklist(string worklistUid)
        {
            var uid = "EX" + Guid.NewGuid().ToString("N");
            _host.Execute("insert into fsconnect_worklist (Uid, ExamUid, Status) values (@worklistUid, @uid, 0)", new { worklistUid, uid });
            return await _host.Get<IExamService>().CreateExam(new Exam { ExamUID = uid, PatientId = "1", WorklistUid = worklistUid, DeviceSerialNumber = "SN-R" });
        }

        /// <summary>
        /// Keeps only the file name of a stored path and resolves it under the workspace report
        /// root, where published files are expected to be.
        /// </summary>
        private string ReportFile(string path) => Path.Combine(_host.Workspace.ReportRoot.FullName, Path.GetFileName(path));

        [Fact]
        public async Task ExamSign_AddFindAndUpdate()
        {
            var signs = _host.Get<IExamSignService>();
            var id = await signs.Add(new ExamSign { ExamUid = "SIGNED-1", ExamSignImageStr = "first" });
            var sign = await signs.GetExamSignByExamUid("SIGNED-1");
            sign.ExamSignImageStr = "second";

            // The id that Add returns must match the one the lookup by ExamUid reads back.
            Assert.Equal(id, sign.id);
            Assert.True(await signs.UpdateExamSign(sign));
            Assert.Equal("second", (await signs.GetExamSignByExamUid("SIGNED-1")).ExamSignImageStr);
        }

        [Fact]
        public async Task PublishReport_WritesTheRenderedPdf_AndCompletesExamAndWorklist()
        {
            var exam = await NewExamWithWorklist("W-PUB");
            // Rendering returns a pair of file extension and bytes, with 96 passed as the
            // resolution argument and PDF as the format.
            var rendered = await _host.Get<IFSScoreReportService>().GetFSReport(exam.ExamUID, "Reports/Exam.trdp", 96, ReportPublishFormat.PDF);
            Assert.Equal(".pdf", rendered.Key);
            // Every PDF file starts with the ASCII signature %PDF, so the first four bytes show
            // that real PDF output came back.
            Assert.StartsWith("%PDF", Encoding.ASCII.GetString(rendered.Value, 0, 4));

            var report = new Report { Exam = exam, ExamId = exam.ExamUID, PatientId = exam.PatientId, Format = rendered.Key, ReportBinary = rendered.Value };
            Assert.True(await _host.Get<IReportService>().PublishReport(new ExtendMessageData<Report> { MessgaeData = report, UserInfo = new UserInfo { ID = "1" } }));

            var row = _host.Query<Report>("select * from fsconnect_report where ExamId = @ExamUID", exam).Single();
            // The row's Path is reduced to its file name by ReportFile, and the file found there
            // must hold exactly the rendered bytes.
            Assert.Equal(rendered.Value, File.ReadAllBytes(ReportFile(row.Path)));
            // The worklist row that was inserted with Status 0 is expected to have moved to
            // REPORTED.
            Assert.Equal((int)WorklistStatus.REPORTED, _host.Query<int>("select Status from fsconnect_worklist where Uid = 'W-PUB'").Single());
            Assert.Equal(ReportStatus.Published, (await _host.Get<IExamService>().GetById(exam.ExamUID)).ReportStatus);
            // The published command's JSON must carry the PDF as the text pdf: followed by its
            // Base64, at the start of a JSON string, which is why the match begins with a quote.
            Assert.Contains(_host.Channel.Messages, m => m.Key == CommandType.PublishExamReport.ToString() && m.Value.Contains("\"pdf:" + Convert.ToBase64String(rendered.Value)));
            Assert.Contains(_host.Notifications.Worklists, w => w.UID == "W-PUB");
        }

        [Fact]
        public async Task PublishFSScoreReport_WritesJpegPagesAndAPdfCopy()
        {
            var exam = await NewExamWithWorklist("W-FS");
            var scores = _host.Get<IFSScoreReportService>();
            // The JPEG call returns one byte array per page and the PDF call a single array; both
            // render record 7 of worklist W-FS.
            var pages = await scores.GetFSScoreReportImages("W-FS", "7", "Reports/FSScore.trdp", 96, ReportPublishFormat.JPEG);
            var pdf = await scores.GetFSScoreReport("W-FS", "7", "Reports/FSScore.trdp", 96, ReportPublishFormat.PDF);
            Assert.Equal(".jpeg", pages.Key);

            // ReportBinary holds the first page, so the collection carries one single image
            // alongside all the pages and the PDF copy.
            var collection = new ReportCollection
            {
                ExamUid = exam.ExamUID, WorklistUid = "W-FS", RecordId = 7, Format = ".jpeg",
                ReportBinary = pages.Value[0], ReportJPEGBinary = pages.Value, ReportPDFBinary = pdf.Value,
            };
            Assert.True(await _host.Get<IReportService>().PublishFSScoreReport(new ExtendMessageData<ReportCollection> { MessgaeData = collection }));

            var row = _host.Query<ReportCollection>("select * from fsconnect_collection_report where WorklistUid = 'W-FS'").Single();
            // Files are named after the row's HashId: the PDF as HashId.pdf and each page with a
            // 1-based suffix, so the first page is HashId_1.jpeg.
            Assert.Equal(pdf.Value, File.ReadAllBytes(ReportFile(row.HashId + ".pdf")));
            Assert.Equal(pages.Value[0], File.ReadAllBytes(ReportFile(row.HashId + "_1.jpeg")));
            Assert.Equal(ReportStatus.Published, (await _host.Get<IExamService>().GetById(exam.ExamUID)).ReportStatus);
            Assert.Contains(_host.Channel.Messages, m => m.Key == CommandType.PublishFSScoreReport.ToString());
        }

        [Fact]
        public void CollectionReport_MultiPageJpeg_GivesAPage_AndLeavesNoPageFiles()
        {
            // A unique name lets the temp-folder check below match only files this call could have
            // written.
            var name = "Collection" + Guid.NewGuid().ToString("N");
            // The 6000-character payload of one letter is the input expected to run over several
            // pages; the chosen format comes back through the out parameter.
            var bytes = new Telvevan.Business.Service.UserCase.CollectionReportService().GetReport(new string('W', 6000), name + ".trdp", 96, out var format, ReportPublishFormat.JPEG);

            Assert.Equal(".jpeg", format);
            Assert.NotNull(bytes);
            // Any page file left in the temp folder would start with the unique name, so the
            // search must find none.
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), name + "*"));
        }

        [Fact]
        public async Task ReportCache_KeepsOneRowPerExamStatusAndType()
        {
            var cache = _host.Get<IReportCacheService>();
            var entry = new ReportCache { ExamUid = "C-1", ReportStatus = "Published", ReportType = "Normal", ContentStr = "v1", CreationTime = DateTime.UtcNow };
            var id = await cache.InsertAsync(entry);
            // The update sets no Id, only the same exam, status and type as the inserted row, and
            // is expected to replace the content instead of adding a second row.
            await cache.UpdateAsync(new ReportCache { ExamUid = "C-1", ReportStatus = "Published", ReportType = "Normal", ContentStr = "v2", CreationTime = DateTime.UtcNow });

            Assert.Equal("v2", (await cache.GetReportCacheAsync("C-1", "Published", "Normal")).ContentStr);
            Assert.Equal(1, await cache.QueryCountAsync());
            // QueryAsync runs the given SQL text as it is, and the single Normal row must be the
            // one inserted first.
            Assert.Equal(id, (await cache.QueryAsync("SELECT * FROM report_cache Where ReportType = 'Normal'")).Single().Id);
            // The entry to delete is read back by its id first and then passed to DeleteAsync as a
            // whole object.
            Assert.True(await cache.DeleteAsync(await cache.GetReportCacheByIdAsync(id)));
            Assert.Equal(0, await cache.QueryCountAsync());
        }
    }
}

/*
 * Inserts two exams and their score records, one dated ten years ahead and one ten years back,
 * then asks for the batch-process range in descending order. The far-apart dates are meant to
 * place these two records at the two ends of the result, even though the shared server database
 * may hold rows from other tests.
 */
using System.Linq;
using System.Threading.Tasks;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.Server.Tests;
using Xunit;

namespace Telvevan.Modules.Tests
{
    /// <summary>044: the batch-process range route answers with the score records of the filter, newest first as it asks.</summary>
    [Collection("server")]
    public class BatchProcessRangeTests
    {
        private readonly ServerHost _host;
        public BatchProcessRangeTests(ServerHost host) => _host = host;

        [Fact]
        public async Task BatchProcessRange_ListsTheRecordsInTheFiltersOrder()
        {
            // UTC_TIMESTAMP() and INTERVAL are MySQL syntax, so this runs only against the MySQL
            // test server.
            _host.Execute(@"insert into exam (ExamUID, InstitutionId, DeviceSerialNumber) values ('R-1', 'I-R', 'SN-R'), ('R-2', 'I-R', 'SN-R');
                insert into score_calculation_record (PatientID, ExamUID, WorklistUid, CreateTime, IsDelete, ReportStatus) values
                (1, 'R-1', 'WR-1', UTC_TIMESTAMP() + INTERVAL 10 YEAR, 0, 1), (1, 'R-2', 'WR-2', UTC_TIMESTAMP() - INTERVAL 10 YEAR, 0, 0);");

            // PageSize 1000 keeps both records on one page as long as fewer than 1000 records
            // match.
            var range = await new BatchProcessService(_host.Http, _host.ServiceManager)
                .GetBatchProcessExamByRangeAsync(new BatchProcessFilter { PageSize = 1000, IsDesc = true });

            Assert.Equal(("R-1", "R-2"), (range.First().ExamUid, range.Last().ExamUid));
        }
    }
}

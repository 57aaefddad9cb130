/*
 * Tests the data management module's queries and statistics on the shared server host. Each test
 * seeds tables such as exam, institution_device and fsconnect_worklist with raw SQL. It then calls
 * the module's client service over HTTP and checks the counts it answers. DataManageSql reaches
 * the controller's non-public GetDataManageSql by reflection, takes the SQL it builds for a set of
 * filters, and runs that SQL with the filled parameters. The SQL text and its rows can then be
 * checked separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Dapper;
using Telvevan.Business.Service;
using Telvevan.Core;
using Telvevan.FSConnect.DataManagement.Controller;
using Telvevan.FSConnect.DataManagement.Interfaces;
using Telvevan.Server.Tests;
using Xunit;

namespace Telvevan.ManagementModules.Tests
{
    /// <summary>040: the exam data queries, the statistics and the report statistics, through the
    /// module's client service and routes. Each class has a database of its own.</summary>
    [Collection("server")]
    public class DataManagementQueryTests
    {
        private readonly ServerHost _host;
        public DataManagementQueryTests(ServerHost host) => _host = host;

        /// <summary>
        /// The whole of March 2024, ending at 23:59:59 on the 31st.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2024, 3, 1), End = new DateTime(2024, 3, 31, 23, 59, 59);

        /// <summary>User 5 belongs to INST-1, whose devices SN-1 and SN-2 have exams in the period. The query counts only
        /// the devices the licence lists (lic_device): with no licence, none.</summary>
        [Fact]
        public async Task KanbanQuery_CountsOnlyLicensedDevices_NoneWithoutALicence()
        {
            _host.Execute("insert into institution_user (InstitutionId, UserID) values ('INST-1', 5)");
            // Both devices belong to INST-1 and are marked valid, but no lic_device row licenses
            // them.
            _host.Execute("insert into institution_device (InstitutionId, SerialNumber, IsValid) values ('INST-1', 'SN-1', 1), ('INST-1', 'SN-2', 1)");
            _host.Execute(@"insert into exam (ExamUID, DeviceSerialNumber, Date, Indication, CAPMedian, StiffnessMedianValue) values
                ('K1', 'SN-1', '2024-03-10 08:00:00', 'Hepatitis B', 200, 60), ('K4', 'SN-2', '2024-03-12 08:00:00', 'Hepatitis B', 200, 60)");
            IDataManagementService service = new DataManagementService(_host.Http, _host.ServiceManager);

            // User 5 belongs to INST-1 and both exams fall inside March, yet the answer is empty
            // because no device is licensed.
            Assert.Empty(await service.QueryByKanbanInfo(Start, End, 5));
        }

        /// <summary>The SQL the two queries run for the client's filters (below the licence gate: built for no device
        /// list), run here with its parameters.</summary>
        private async Task<(string Sql, IEnumerable<string> Rows)> DataManageSql(Dictionary<string, IEnumerable<string>> filters)
        {
            // The controller is built from the host's own registrations, as the route would use
            // it.
            var controller = new DataManagementController(_host.Get<IDataManagementDBContext>(), _host.Get<IServiceContainer>(), _host.Get<IInstitutionBIService>());
            var parameters = new DynamicParameters();
            // The method is awaited as Task<string>. Its arguments are the May 2023 bounds as
            // strings, the filters, an empty device list, the view name, and the DynamicParameters
            // it fills while building the SQL.
            var sql = await (Task<string>)typeof(DataManagementController).GetMethod("GetDataManageSql", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(controller, new object[] { "2023-05-01 00:00:00", "2023-05-31 23:59:59", filters, new InstitutionDevice[0], "DataBoardView", parameters });
            // The built SQL is wrapped as a subquery ordered by ExamUID. The same parameters are
            // passed so its placeholders bind.
            return (sql, _host.Query<string>($"select ExamUID from ({sql}) q order by ExamUID", parameters));
        }

        /// <summary>The CAP ranges the data screen offers ("CAP < 238", ...) go into the SQL as parameters.</summary>
        [Fact]
        public async Task DataManageSql_TakesTheCapRangeAsParameters()
        {
            // Only DC1 has CAP under 238 and organ 0. DC2 fails the CAP range and DC3 fails the
            // organ filter.
            _host.Execute(@"insert into exam (ExamUID, Date, CAPMedian, Organ) values
                ('DC1', '2023-05-10 08:00:00', 200, 0), ('DC2', '2023-05-11 08:00:00', 300, 0), ('DC3', '2023-05-12 08:00:00', 200, 1)");
            // The filter strings are taken as the screen sends them.
            var filters = new Dictionary<string, IEnumerable<string>> { ["CAP"] = new[] { "CAP < 238" }, ["examOrgan"] = new[] { "0" } };

            var (sql, rows) = await DataManageSql(filters);

            // The bound 238 must not appear in the SQL text, since it goes in as a parameter.
            Assert.DoesNotContain("238", sql);
            Assert.Equal(new[] { "DC1" }, rows);
        }

        /// <summary>The E ranges ("E between  73 and 97 ", ...) go into the SQL as parameters.</summary>
        [Fact]
        public async Task DataManageSql_TakesTheERangeAsParameters()
        {
            _host.Execute(@"insert into exam (ExamUID, Date, StiffnessMedianValue) values
                ('DE1', '2023-05-10 08:00:00', 80), ('DE2', '2023-05-11 08:00:00', 150)");
            // The double spaces and trailing space are how the screen writes the range. DE1 (80)
            // lies between 73 and 97, and DE2 (150) does not.
            var filters = new Dictionary<string, IEnumerable<string>> { ["E"] = new[] { "E between  73 and 97 " } };

            var (sql, rows) = await DataManageSql(filters);

            Assert.DoesNotContain("97", sql);
            Assert.Equal(new[] { "DE1" }, rows);
        }
    }

    [Collection("server")]
    public class DataStatisticsTests
    {
        private readonly ServerHost _host;
        public DataStatisticsTests(ServerHost host) => _host = host;

        [Fact]
        public async Task Statistics_CountIndicationsDepartmentsAndCapAndStiffnessBands()
        {
            // Exams reach a department through WorklistUid: S1 and S2 are under Hepatology, S3
            // under Gastro.
            _host.Execute("insert into fsconnect_worklist (Uid, ApplyDeptName) values ('W1', 'Hepatology'), ('W2', 'Gastro')");
            _host.Execute(@"insert into exam (ExamUID, ESUID, WorklistUid, Indication, EnhancedCapMean, StiffnessMedianValue) values
                ('S1', 'ES-1', 'W1', 'Hepatitis B', 230, 100),
                ('S2', 'ES-2', 'W1', 'Hepatitis B', 250, 110),
                ('S3', 'ES-3', 'W2', 'Fatty liver', 300, 130)");
            IDataManagementService service = new DataManagementService(_host.Http, _host.ServiceManager);

            var indications = await service.GetIndicationPercentage();
            Assert.Equal(2L, Convert.ToInt64(indications["Hepatitis B"]));
            Assert.Equal(1L, Convert.ToInt64(indications["Fatty liver"]));
            Assert.Equal(2L, Convert.ToInt64((await service.GetDeptPercentage())["Hepatology"]));
            var cap = await service.GetCAPStatisticsValue();
            // The CAP means 230, 250 and 300 fall one each into the 238, 249–259 and 292 bands.
            Assert.Equal((1, 1, 1), (cap.CAP238, cap.CAP249_259, cap.CAP292));
            var e = await service.GetEStatisticsValue();
            // The stiffness values 100, 110 and 130 fall one each into the three stiffness bands.
            Assert.Equal((1, 1, 1), (e.F2F3, e.F3F4, e.F5F6));
            // GetNewData looks the exam up by its ESUID, not its ExamUID.
            Assert.Equal("S2", (await service.GetNewData("ES-2")).ExamUid);
        }

        /// <summary>The desktop's statistics report runs the SQL of its template through the server.</summary>
        [Fact]
        public async Task DataStatistics_RunsTheReportTemplatesSql()
        {
            _host.Execute("insert into exam (ExamUID, Code) values ('Q1', 'C-1'), ('Q2', 'C-2')");
            // 032's WebClient, which reads the answer without its $type: the desktop's SessionedWebClient takes
            // the rows' $type (Dapper's row) and gives no rows (reported).
            IDataManagementService service = new DataManagementService(new Telvevan.Core.WebClient(), _host.ServiceManager);

            // The SQL text is sent as written and run by the server.
            var rows = await service.QueryDataStatistics("select ExamUID, Code from exam where ExamUID like 'Q%' order by ExamUID");

            // Each row is indexed by column name.
            Assert.Equal(new[] { "C-1", "C-2" }, rows.Select(r => r["Code"]));
        }

        [Fact]
        public async Task ReportStatistics_CountReportsAndVisitorsPerInstitutionDevice()
        {
            _host.Execute("insert into institutions (InstitutionId, IssueTo, IsActive) values ('INST-R', 'Clinic R', 1)");
            _host.Execute(@"insert into exam (ExamUID, InstitutionId, DeviceSerialNumber, PatientId, Date) values
                ('R1', 'INST-R', 'SN-R', 'P1', '2024-02-10 08:00:00'),
                ('R2', 'INST-R', 'SN-R', 'P1', '2024-02-11 08:00:00'),
                ('R3', 'INST-R', 'SN-R', 'P2', '2024-02-12 08:00:00'),
                ('R4', 'INST-R', 'SN-R', 'P3', '2024-04-01 08:00:00')");
            IDataManagementService service = new DataManagementService(_host.Http, _host.ServiceManager);

            // February 2024 only, for one institution and device.
            var row = (await service.QueryReportStatistics(new DateTime(2024, 2, 1), new DateTime(2024, 2, 29), "INST-R", "SN-R")).Single();

            // R1 to R3 fall in February and R4 in April, so there are 3 reports. Their patients
            // P1, P1 and P2 count as 2 visitors. The institution name comes from IssueTo.
            Assert.Equal(("Clinic R", 3, 2), (row.InstitutionName, row.Reports, row.Visitors));
            // Only requires an answer for the pass statistics; its content is not checked.
            Assert.NotNull(await service.QueryPassReportStatistics(new DateTime(2024, 2, 1), new DateTime(2024, 2, 29), "INST-R", "SN-R"));
        }
    }
}

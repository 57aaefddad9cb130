using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.ClinicalResearch;
using Telvevan.FibroViewLite.Client;
using Xunit;

namespace Telvevan.Server.Tests
{
    /// <summary>
    /// Jobs that ran into the schema (the patient and examview views), the repository stand-in (computed columns,
    /// empty joins), the report template seeding and the exam file intake's error path.
    /// </summary>
    [Collection("server")]
    public class SchemaJobTests
    {
        private readonly ServerHost _host;

        public SchemaJobTests(ServerHost host)
        {
            _host = host;
        }

        private static string Code(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>patientbyids and deletepatient run their SQL on the table `patient`.</summary>
        [Fact]
        public async Task Patients_by_ids_and_delete()
        {
            var patients = new PatientServiceProxy(_host.Http, _host.ServiceManager);
            var a = await patients.Create(new Patient { Code = Code("PI-"), FirstName = "Al" });
            var b = await patients.Create(new Patient { Code = Code("PI-"), FirstName = "Bo" });

            var found = await patients.GetByIds(new[] { a.ID.ToString(), b.ID.ToString() });
            Assert.Equal(new[] { a.Code, b.Code }, found.OrderBy(p => p.ID).Select(p => p.Code));

            Assert.True(await patients.Delete(a.ID.ToString()));
            Assert.Empty(_host.Query<int>("select ID from fsconnect_patient where ID=@id", new { id = a.ID }));
        }

        /// <summary>A subject's details: its patient, the exams filed under it and its study.</summary>
        [Fact]
        public async Task Subject_details_with_patient_exams_and_study()
        {
            var studies = new ClinicalResearchServiceProxy(_host.Http, _host.ServiceManager);
            var study = await studies.Create(new ClinicalStudy { Code = Code("SD"), Title = "Details" });
            var patient = await new PatientServiceProxy(_host.Http, _host.ServiceManager).Create(new Patient { Code = Code("PS-"), FirstName = "Cy" });
            var exam = new Exam { ExamUID = Guid.NewGuid().ToString("N"), Code = "E-1", Date = DateTime.UtcNow };
            await new ExamServiceProxy(_host.Http, _host.ServiceManager).Create(Tuple.Create(exam, (string)null));
            var subject = await studies.AddSubject(new Subject { StudyID = study.ID, Code = "S1", PatientId = patient.ID });
            Assert.True(await studies.AddExam(subject.ID, exam.ExamUID));

            var details = (await studies.GetSubjects(study.ID, true)).Single();
            Assert.Equal(patient.Code, details.Patient.Code);
            Assert.Equal(exam.ExamUID, details.Exams.Single().ExamUID);
            Assert.Equal(study.Code, details.Study.Code);
        }

        /// <summary>getdeviceproperties and getbyid read device_property without the computed AllowMutiple.</summary>
        [Fact]
        public async Task Device_properties_listed_and_read_by_id()
        {
            var proxy = new DevicePropertyProxy(_host.Http, _host.ServiceManager);
            var device = Code("SN-");
            Assert.True(await proxy.Add(new DeviceProperty { Device = device, Property = "BindInstitutionID", Value = "I-8" }));

            var listed = Assert.Single(await proxy.GetDeviceProperties(), p => p.Device == device);
            Assert.Equal("I-8", (await proxy.GetById(listed.Id)).Value);
        }

        /// <summary>A dictionary without items is read with an empty item list (the empty LEFT JOIN makes no item).</summary>
        [Fact]
        public async Task Dictionary_without_items_has_no_items()
        {
            var dictionaries = new DictionaryServiceProxy(_host.Http, _host.ServiceManager);
            var created = await dictionaries.Create(new Dictionary { Name = Code("D-"), DisplayName = "Empty", Items = new List<DictionaryItem>() });

            Assert.Empty((await dictionaries.Query(d => d.ID == created.ID)).Single().Items);
        }

        /// <summary>At start the default templates are copied into the workspace and listed in report_template.</summary>
        [Fact]
        public void Default_report_templates_seeded_at_start()
        {
            var files = _host.Query<string>("select FileName from report_template").ToList();
            Assert.Contains("Report_cn_standard_v5.trdp", files);
            Assert.True(File.Exists(Path.Combine(_host.ServerWorkspace.Root.FullName, "templates", "Report_cn_standard_v5.trdp")));
        }

        /// <summary>An exam file without an exam report fails to load: the error is logged and the file stays in staging.</summary>
        [Fact]
        public async Task Broken_exam_file_logged_and_left_in_staging()
        {
            var uid = Guid.NewGuid().ToString("N");
            var logged = new TaskCompletionSource<string>();
            EventHandler<ESLoggerEventArgs> listen = (s, e) =>
            {
                if (e.Line.Contains("Error Parsing Fibx file!") && e.Line.Contains(uid))
                    logged.TrySetResult(e.Line);
            };
            var log = _host.Get<ILogger>();
            log.NewLine += listen;
            try
            {
                using (var ms = new MemoryStream())
                {
                    using (var zip = new ZipOutputStream(ms) { IsStreamOwner = false })
                    {
                        zip.PutNextEntry(new ZipEntry("notes.txt"));
                        var bytes = Encoding.UTF8.GetBytes("no exam here");
                        zip.Write(bytes, 0, bytes.Length);
                    }
                    File.WriteAllBytes(Path.Combine(_host.ServerWorkspace.MonitoringRoot.FullName, uid + ".fibx"), ms.ToArray());
                }
                Assert.Same(logged.Task, await Task.WhenAny(logged.Task, Task.Delay(TimeSpan.FromSeconds(30))));
                Assert.True(File.Exists(Path.Combine(_host.ServerWorkspace.StagingRoot.FullName, uid + ".fibx")));
            }
            finally
            {
                log.NewLine -= listen;
            }
        }
    }
}

/*
 * Tests the clinical research module on the shared server host. Studies and subjects are handled
 * through the module's proxy and its plain HTTP routes, and exam links are checked in the
 * subjectexam table. The auto-resolve plugin is switched on through host configuration and run
 * through the plugin manager with hand-built exams. Each plugin test then checks which subject
 * each exam was filed under. The package export test builds its own client-side container, lets
 * the module register its renderer there, and reads the produced zip back.
 */
using System;
using Autofac;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Modularity;
using Telvevan.FibroViewLite.ClinicalResearch;
using Telvevan.FibroViewLite.Plugin;
using Telvevan.Server.Tests;
using Xunit;

namespace Telvevan.ManagementModules.Tests
{
    /// <summary>034: clinical studies and their subjects through the module's proxy and routes, the
    /// server plugin that files exams under subjects, and the study package export.</summary>
    [Collection("server")]
    public class ClinicalResearchTests
    {
        private readonly ServerHost _host;
        public ClinicalResearchTests(ServerHost host) => _host = host;

        [Fact]
        public async Task Studies_CreateReadQueryUpdateAndDelete()
        {
            var studies = new ClinicalResearchServiceProxy(_host.Http, _host.ServiceManager);
            // The returned study carries the database-assigned ID, which every later call in this
            // test uses.
            var study = await studies.Create(new ClinicalStudy { Code = "CS01", Title = "Steatosis", Researcher = "Dr. A" });

            Assert.True(study.ID > 0);
            Assert.Contains(await studies.GetAll(false), s => s.ID == study.ID);
            Assert.Equal("Steatosis", (await studies.Query(s => s.Code == "CS01")).Single().Title);
            // The code route answers a list, so a single match is asserted.
            Assert.Equal(study.ID, (await _host.Http.Get<IEnumerable<ClinicalStudy>>(_host.Url + "/studybycode/CS01")).Value.Single().ID);

            study.Title = "Steatosis II";
            Assert.True(await studies.Update(study));
            Assert.Equal("Steatosis II", (await studies.Query(s => s.ID == study.ID)).Single().Title);
            // Delete takes the ID as a string, unlike Query and Update.
            Assert.True(await studies.Delete(study.ID.ToString()));
            Assert.Empty(await studies.Query(s => s.ID == study.ID));
        }

        [Fact]
        public async Task Subjects_CreateLinkExamReadUpdateAndDelete()
        {
            var studies = new ClinicalResearchServiceProxy(_host.Http, _host.ServiceManager);
            var study = await studies.Create(new ClinicalStudy { Code = "CS02", Title = "Fibrosis" });
            // PatientId 7 is checked later through the single-subject route.
            var subject = await studies.AddSubject(new Subject { StudyID = study.ID, Code = "S001", PatientId = 7 });

            // Linking an exam writes a subjectexam row keyed by subject ID, which the query below
            // reads.
            Assert.True(await studies.AddExam(subject.ID, "E-1"));
            Assert.Equal(new[] { "E-1" }, _host.Query<string>("select ExamUID from subjectexam where SubjectID = @id", new { id = subject.ID }));
            Assert.Equal("S001", (await studies.GetSubjects(study.ID, false)).Single().Code);
            Assert.Equal(7, (await _host.Http.Get<Subject>(_host.Url + "/subject/" + subject.ID)).Value.PatientId);
            Assert.Equal(subject.ID, (await _host.Http.Get<IEnumerable<Subject>>(_host.Url + "/subjectbycode/S001")).Value.Single().ID);
            Assert.Contains((await _host.Http.Get<IEnumerable<Subject>>(_host.Url + "/allsubjects")).Value, s => s.ID == subject.ID);
            // The route takes a query expression and must find the subject by its study ID.
            Assert.Equal(subject.ID, (await _host.Http.Query<Subject>(_host.Url + "/subjectquery", s => s.StudyID == study.ID)).Single().ID);

            subject.Code = "S002";
            Assert.True((await _host.Http.Post<bool>(_host.Url + "/updatesubject", subject)).Value);
            Assert.Equal("S002", (await _host.Http.Get<Subject>(_host.Url + "/subject/" + subject.ID)).Value.Code);
            Assert.True((await _host.Http.Delete(_host.Url + "/deletesubject/" + subject.ID)).Value);
            Assert.Empty(await studies.GetSubjects(study.ID, false));
            // Deleting a subject also removes its exam links.
            Assert.Empty(_host.Query<string>("select ExamUID from subjectexam where SubjectID = @id", new { id = subject.ID }));
        }

        /// <summary>The module registers the plugin at server start; an exam whose code begins with a
        /// study code is filed under the subject the rest of the code names (made when missing).</summary>
        [Fact]
        public async Task AutoResolveSubjectByCode_FilesExamsUnderTheSubjectTheirCodeNames()
        {
            var studies = new ClinicalResearchServiceProxy(_host.Http, _host.ServiceManager);
            var study = await studies.Create(new ClinicalStudy { Code = "NASH", Title = "NASH" });
            var existing = await studies.AddSubject(new Subject { StudyID = study.ID, Code = "007" });
            // The plugin reads both settings from host configuration at run time, so they are set
            // before the events are raised.
            _host.Config.SetValue(KeyPath.Parse("Plugin.AutoResolveSubjectByCode.Enabled"), true);
            // "#" ends the subject code in the second exam code below.
            _host.Config.SetValue(KeyPath.Parse("Plugin.AutoResolveSubjectByCode.SubjectCodeDilimiter"), "#");
            var plugins = _host.Get<IPluginManager>();
            var results = new List<object>();

            // "NASH-007_V1" starts with the study code NASH and names the existing subject 007, so
            // the exam joins it without a new subject. Each handler result goes into results.
            await plugins.ExecuteEventType(PluginEventType.ClinicalStudyAssociated, new Exam { ExamUID = "X-1", Code = "NASH-007_V1" }, r => results.Add(r));
            // "NASH 012#V2" names subject 012, which does not exist yet, so the plugin creates it.
            // The exam's PatientId "42" becomes the new subject's numeric PatientId.
            await plugins.ExecuteEventType(PluginEventType.ClinicalStudyAssociated, new Exam { ExamUID = "X-2", Code = "NASH 012#V2", PatientId = "42" }, r => results.Add(r));

            // Each event reports true to the callback, one per exam.
            Assert.Equal(new object[] { true, true }, results);
            Assert.Equal(new[] { "X-1" }, _host.Query<string>("select ExamUID from subjectexam where SubjectID = @id", new { id = existing.ID }));
            var created = (await studies.GetSubjects(study.ID, false)).Single(s => s.Code == "012");
            Assert.Equal(42, created.PatientId);
            Assert.Equal(new[] { "X-2" }, _host.Query<string>("select ExamUID from subjectexam where SubjectID = @id", new { id = created.ID }));
        }

        /// <summary>A delimiter that is one of the separators the code drops (here a hyphen) still ends the subject code, also when it stands inside or after the study code.</summary>
        [Fact]
        public async Task AutoResolveSubjectByCode_SplitsAtAHyphenDelimiter()
        {
            var studies = new ClinicalResearchServiceProxy(_host.Http, _host.ServiceManager);
            var study = await studies.Create(new ClinicalStudy { Code = "HEP", Title = "HEP" });
            _host.Config.SetValue(KeyPath.Parse("Plugin.AutoResolveSubjectByCode.Enabled"), true);
            _host.Config.SetValue(KeyPath.Parse("Plugin.AutoResolveSubjectByCode.SubjectCodeDilimiter"), "-");

            // The study code "HEP" is written with a hyphen inside and a space after it. The
            // hyphen delimiter still ends the subject at "021", before "V3".
            await _host.Get<IPluginManager>().ExecuteEventType(PluginEventType.ClinicalStudyAssociated, new Exam { ExamUID = "Z-1", Code = "HE-P 021-V3" });
            await _host.Get<IPluginManager>().ExecuteEventType(PluginEventType.ClinicalStudyAssociated, new Exam { ExamUID = "Z-2", Code = "HEP-021-V4" });

            // Single proves the second exam reused the subject the first one created rather than
            // adding another 021.
            var subject = (await studies.GetSubjects(study.ID, false)).Single();
            Assert.Equal("021", subject.Code);
            Assert.Equal(new[] { "Z-1", "Z-2" }, _host.Query<string>("select ExamUID from subjectexam where SubjectID = @id order by ExamUID", new { id = subject.ID }));
        }

        /// <summary>Of two subjects whose codes both begin the rest of the exam code, the longer one is meant.</summary>
        [Fact]
        public async Task AutoResolveSubjectByCode_FilesUnderTheLongestMatchingSubjectCode()
        {
            var studies = new ClinicalResearchServiceProxy(_host.Http, _host.ServiceManager);
            var study = await studies.Create(new ClinicalStudy { Code = "LIV", Title = "LIV" });
            await studies.AddSubject(new Subject { StudyID = study.ID, Code = "01" });
            var longer = await studies.AddSubject(new Subject { StudyID = study.ID, Code = "012" });
            _host.Config.SetValue(KeyPath.Parse("Plugin.AutoResolveSubjectByCode.Enabled"), true);

            // "LIV012" leaves "012" after the study code. Both subjects 01 and 012 begin it, and
            // the longer code must win.
            await _host.Get<IPluginManager>().ExecuteEventType(PluginEventType.ClinicalStudyAssociated, new Exam { ExamUID = "Y-1", Code = "LIV012" });

            Assert.Equal(new[] { "Y-1" }, _host.Query<string>("select ExamUID from subjectexam where SubjectID = @id", new { id = longer.ID }));
        }

        /// <summary>The desktop's study export: the package renderer the module registers on the
        /// client side writes one report image per exam, in a folder per subject.</summary>
        [Fact]
        public async Task StudyPackageExport_ZipsAReportImagePerExamBySubject()
        {
            var export = new StreamExportService(_host.Config);
            // A separate client-side container holding only the export service, standing in for
            // the desktop.
            var client = new Autofac.ContainerBuilder();
            client.RegisterInstance(export).As<IExportService>();
            // Starting the module in the Client environment registers the package renderer into
            // that export service.
            await new ClinicalResearchModule().OnStartup(new AutofacServiceContainer(client.Build()), StartupEnvironment.Client);
            // The renderer draws each exam's image with the configured report template.
            _host.Config.SetValue(KeyPath.Parse("ReportTemplate"), "Report.trdp");
            var study = new ClinicalStudy
            {
                Code = "CS03",
                Subjects = new List<Subject>
                {
                    new Subject { Code = "S1", Exams = new List<Exam> { new Exam { ExamUID = "U1", Code = "E1" }, new Exam { ExamUID = "U2", Code = "E2" } } },
                    new Subject { Code = "S2", Exams = new List<Exam> { new Exam { ExamUID = "U3", Code = "E3" } } },
                },
            };
            var output = new MemoryStream();

            Assert.Contains(export.GetSupported(typeof(ClinicalStudy)), r => r.Name == "FsClinicalResearchPackage");
            await export.Export(study, new ExportOptions { Renderer = "FsClinicalResearchPackage", Stream = output }, null);

            // The zip is read from a fresh stream over the written bytes, so reading starts at
            // position zero independent of the output stream's position.
            using (var zip = new ZipArchive(new MemoryStream(output.ToArray())))
            {
                // One entry per exam, named subject code / exam code .jpg, in the order the
                // subjects and exams were listed.
                Assert.Equal(new[] { "S1/E1.jpg", "S1/E2.jpg", "S2/E3.jpg" }, zip.Entries.Select(e => e.FullName));
                // Every image entry must have content.
                Assert.All(zip.Entries, e => Assert.True(e.Length > 0));
            }
        }
    }
}

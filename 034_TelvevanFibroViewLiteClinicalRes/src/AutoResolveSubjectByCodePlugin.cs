using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Plugin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.ClinicalResearch
{
    /// <summary>
    /// Detect whether subject code is valid for current selected clinical study
    /// and assign Exam.dbo.Patient.ID to Subject.PatientId
    /// </summary>
    public class AutoResolveSubjectByCodePlugin : IPlugin
    {
        private IServiceContainer _container;
        public AutoResolveSubjectByCodePlugin(IServiceContainer container)
        {
            _container = container;
        }

        public async Task OnExecute(PluginContext context, Action<object> callback)
        {
            bool isEnabled = context.Configuration.GetValue<bool>(KeyPath.Parse("Plugin.AutoResolveSubjectByCode.Enabled"));
            context.Log.Info($"Start execute AutoResolveSubjectByCode IsEnabled:{isEnabled}");
            int subjectCodeFixedLength = context.Configuration.GetValue<int>(KeyPath.Parse("Plugin.AutoResolveSubjectByCode.SubjectCodeFixedLength"));
            string subjectCodeDelimiter = context.Configuration.GetValue<string>(KeyPath.Parse("Plugin.AutoResolveSubjectByCode.SubjectCodeDilimiter"));
            var exam = context.Exam;
            // Spaces, underscores and hyphens are removed so that the code can be compared by
            // prefix with study and subject codes stored without separators.
            string code = exam.Code?.Replace(" ", string.Empty).Replace("_", string.Empty).Replace("-", string.Empty);
            if (isEnabled && !string.IsNullOrEmpty(code))
            {
                var container = context.Container;
                var clinicalStudyService = container.Resolve<IClinicalResearchService>();

                // Every study whose code is a prefix of the exam code is handled, so one exam can
                // be linked to subjects in several studies.
                var clinicalStudies = (await clinicalStudyService.GetAll(false)).Where(s => code.StartsWith(s.Code));
               
                foreach (var study in clinicalStudies)
                {
                    // The rest of the exam code after the study prefix is taken as the subject
                    // code candidate.
                    string subjectcode = code.Remove(0, study.Code.Length);
                    // An existing subject is matched when its code is a prefix of the remainder,
                    // and the longest such match wins.
                    Subject subject = (await clinicalStudyService.GetSubjects(study.ID, false))?.OrderByDescending(s => s.Code?.Length ?? 0).FirstOrDefault(s => subjectcode.StartsWith(s.Code));
                    if (subject == null)
                    {
                        // A fixed length takes precedence over the delimiter. A remainder shorter
                        // than that length is kept whole.
                        if (subjectCodeFixedLength > 0)
                        {
                            subjectcode = subjectcode.Substring(0, Math.Min(subjectCodeFixedLength, subjectcode.Length));
                        }
                        else if (!string.IsNullOrEmpty(subjectCodeDelimiter))
                        {
                            // Each character of the delimiter setting is a separator on its own.
                            // If nothing is left after the split, no subject code remains. The split
                            // reads the exam code with the delimiter kept, past the study code's characters.
                            var kept = new string(exam.Code.Where(c => !" _-".Contains(c) || subjectCodeDelimiter.Contains(c)).ToArray());
                            int skip = 0;
                            for (int n = 0; n < study.Code.Length && skip < kept.Length; skip++) if (!subjectCodeDelimiter.Contains(kept[skip])) n++;
                            var codedel = kept.Substring(skip).Split(subjectCodeDelimiter.ToArray(), StringSplitOptions.RemoveEmptyEntries);
                            subjectcode = codedel.Length > 0 ? codedel[0] : string.Empty;
                        }
                        // An exam code that names no subject after the study code is not linked.
                        if (subjectcode.Length == 0) continue;
                        // A patient id that is not numeric is stored as null rather than failing
                        // the subject creation.
                        bool converted = int.TryParse(exam.PatientId, out var patientId);
                        subject = await clinicalStudyService.AddSubject(new Subject()
                        {
                            Code = subjectcode,
                            StudyID = study.ID,
                            PatientId = converted ? (int?)(patientId) : null
                        });
                    }
                    var result = await clinicalStudyService.AddExam(subject.ID, exam.ExamUID);
                    // The callback runs once per study matched, with that study's link result.
                    callback?.Invoke(result);
                }
            }
        }
    }
}

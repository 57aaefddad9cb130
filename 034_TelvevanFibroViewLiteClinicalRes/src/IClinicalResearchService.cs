/*
 * Declares the data contract for clinical studies: on top of the generic study data service, it
 * adds removal by id, adding, updating and removing subjects, listing a study's subjects, and
 * attaching an exam to a subject.
 */
namespace Telvevan.FibroViewLite.ClinicalResearch
{
    using System.Threading.Tasks;
    using System.Collections.Generic;

    using Telvevan.Core.Data;
    using Telvevan.FibroViewLite.Client;

    public enum EditMode
    {
        New,
        Update,
        Delete
    }

    public interface IClinicalResearchService : IDataService<ClinicalStudy>
    {
        Task<bool> Remove(int id);

        Task<Subject> AddSubject(Subject subject);
        Task<Subject> UpdateSubject(Subject subject);
        /// <summary>
        /// Removal needs both the study id and the subject id.
        /// </summary>
        Task<bool> RemoveSubject(int studyid, int subjectid);

        Task<IEnumerable<Subject>> GetSubjects(int studyid, bool withDetails);
        Task<bool> AddExam(int subjectid, string examuid);
    }
}

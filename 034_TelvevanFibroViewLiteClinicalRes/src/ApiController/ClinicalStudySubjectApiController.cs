/*
 * Serves study subjects over HTTP and links them to exams. Every read action builds a predicate on
 * Subject and passes it to QueryInternal, which loads matching subjects, optionally joined with
 * their patient, exams and study, and always returns them sorted by code as an array. Writes use
 * the repository's connection directly: Update stamps the UTC time before writing, Create reads
 * the inserted row back by its key, Delete removes the subject together with its exam links in one
 * batch, and AddExamToSubject inserts a single link row. Each action turns any exception into an
 * Error result.
 */
namespace Telvevan.FibroViewLite.ClinicalResearch.ApiController
{
    using System;
    using System.Linq;
    using System.Web.Http;
    using System.Net.Http;
    using System.Threading.Tasks;
    using System.Collections.Generic;

    using Newtonsoft.Json;
    using Dapper.Contrib.Extensions;
    using MicroOrm.Dapper.Repositories;

    using Telvevan.Core;
    using Telvevan.Core.Data;
    using Telvevan.Core.ApiService;
    using Dapper;

    /// <summary>
    /// ClinicalStudySubjectApiController api controller
    /// =========================================
    /// 
    /// provides action methods
    /// 
    /// [Query]
    /// [Create]
    /// [Delete]
    /// [Update]
    /// 
    /// </summary>
    public class ClinicalStudySubjectApiController : ApiControllerBase
    {
        /// <summary>
        /// Bound to the single connection opened in the constructor; all reads, writes and the raw
        /// SQL of this controller instance share it.
        /// </summary>
        private IDapperRepository<Subject> _subjectRepo = null;
        private IServiceContainer _container = null;

        /// <summary>
        /// Used only by Query to read the request body; TypeNameHandling.Objects lets the JSON name
        /// the concrete node type of each object, those names are resolved through
        /// ExpressionNodeBinder, and dates are parsed as DateTimeOffset.
        /// </summary>
        protected JsonSerializerSettings JsonSerializerSettings { get; set; } = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.DateTimeOffset,
            TypeNameHandling = TypeNameHandling.Objects,
            Binder = new ExpressionNodeBinder()
        };

        public ClinicalStudySubjectApiController(IServiceContainer container, ILogger log, IConfiguration config)
            : base(log, config)
        {
            _container = container;
            IDBProvider provider = _container.Resolve<IDBProvider>();

            // The connection and the MySQL dialect are passed as named parameters for the
            // repository's construction; the provider is not kept.
            _subjectRepo = _container.Resolve<IDapperRepository<Subject>>(
                new NamedParameter("connection", provider.CreateConnection()),
                new NamedParameter("sqlConnector", MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL));
        }

        /// <summary>
        /// implements ICollection type search for subjects
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> Query(HttpRequestMessage request, bool details = false)
        {
            try
            {
                // The body must be the JSON form of a Serialize.Linq expression node describing a
                // predicate over Subject; a body that does not deserialize or convert ends in the
                // catch and comes back as Error.
                string queryString = await request.Content.ReadAsStringAsync();
                var node = JsonConvert.DeserializeObject<Serialize.Linq.Nodes.ExpressionNode>(queryString, JsonSerializerSettings);

                var expression = node.ToExpression<Func<Subject, bool>>();

                _log.Info(string.Format("Query Expression: {0}", expression));
                _log.Debug(string.Format("Query Content: {0}", node));

                // Despite the variable name this holds Subject rows, already ordered by Code by
                // QueryInternal.
                var studies = await QueryInternal(expression, details);

                _log.Debug(string.Format("ClinicalStudySubjectApi Query [{0}][{1} patients found]", expression, studies?.Count()));
                return Json(studies);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        /// <summary>
        /// implements the lookup by id
        /// </summary>
        /// <param name="id"></param>
        /// <param name="details">with details</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetById(int id, [FromUri] bool details = false)
        {
            try
            {
                _log.Debug(string.Format("ClinicalStudySubjectApi GetById [{0}][details {1}]", id, details));

                // FirstOrDefault on the sorted array gives null when no subject has this id, and
                // that null is returned as JSON, not as a not-found status.
                var query = await QueryInternal(s => s.ID == id, details);

                Subject subject = query.FirstOrDefault();

                _log.Debug(string.Format("ClinicalStudySubjectApi GetById [{0}][{1} found]", id, subject));
                return Json(subject);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        /// <summary>
        /// lookup subjects in a specific study
        /// </summary>
        /// <param name="studyId"></param>
        /// <param name="details"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetByStudyId(int studyId, [FromUri] bool details = false)
        {
            try
            {
                _log.Debug(string.Format("ClinicalStudySubjectApi GetById [{0}][details {1}]", studyId, details));

                // Selects the subjects whose StudyID points at the given study; an unknown study
                // id gives an empty array rather than an error.
                var subjects = await QueryInternal(s => s.StudyID == studyId, details);

                _log.Debug(string.Format("ClinicalStudySubjectApi GetById [{0}][{1} found]", studyId, subjects?.Count()));
                return Json(subjects);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        /// <summary>
        /// searches subjects via their code
        /// </summary>
        /// <param name="code"></param>
        /// <param name="details"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetByCode(string code, bool details = false)
        {
            try
            {
                _log.Debug(string.Format("ClinicalStudySubjectApi GetByCode [{0}][details {1}]", code, details));

                // Codes are compared exactly and may repeat, so the result is a list, possibly
                // empty.
                var subjects = await QueryInternal(s => s.Code == code, details);

                _log.Debug(string.Format("ClinicalStudySubjectApi GetByCode [{0}][{1} records found]", code, subjects?.Count()));
                return Json(subjects);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        /// <summary>
        /// returns all subjects
        /// </summary>
        /// <param name="details"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetAll(bool details = false)
        {
            try
            {
                _log.Debug(string.Format("ClinicalStudyApi GetAll[details {0}]", details));

                // ID >= 0 matches every subject whose id is not negative and lets GetAll reuse the
                // shared predicate path.
                var studies = await QueryInternal(s => s.ID >= 0, details);

                _log.Debug(string.Format("ClinicalStudyApi GetAll [{0} studies found]", studies?.Count()));
                return Json(studies);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        /// <summary>
        /// updates a subject
        /// </summary>
        /// <param name="subject"></param>
        /// <returns>true or false</returns>
        [HttpPost]
        public async Task<IHttpActionResult> Update([FromBody]Subject subject)
        {
            try
            {
                _log.Debug(string.Format("ClinicalStudyApi Update [{0}]", subject));

                // Set before writing so the stored row records the server's UTC time of the
                // change, not a value from the client.
                subject.Timestamp = DateTime.UtcNow;

                // Dapper.Contrib updates the row with the entity's key and returns false when no
                // row was updated, for example for an unknown ID.
                bool result = await _subjectRepo.Connection.UpdateAsync(subject);

                _log.Debug(string.Format("ClinicalStudyApi Updated [{0}]", result));

                return Json(result);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        /// <summary>
        /// create a new subject 
        /// </summary>
        /// <param name="subject"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> Create([FromBody]Subject subject)
        {
            try
            {
                _log.Debug(string.Format("ClinicalStudySubjectApi Create [{0}]", subject));

                // InsertAsync returns the key generated for the new row.
                int result = await _subjectRepo.Connection.InsertAsync(subject);

                _log.Debug(string.Format("ClinicalStudySubjectApi Created [{0}]", result));

                // A positive key means the insert gave an id, so the row is read back without
                // joins and returned as stored; otherwise the client gets an empty JSON object.
                if (result > 0)
                {
                    Subject added = await _subjectRepo.FindAsync(s => s.ID == result);
                    return Json(added);
                }

                return Json(new { });
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        /// <summary>
        /// delete a subject with its exam links
        /// </summary>
        /// <param name="id">subject id</param>
        /// <returns>number of deleted rows</returns>
        [HttpDelete]
        public async Task<IHttpActionResult> Delete(int id)
        {
            try
            {
                _log.Debug(string.Format("ClinicalStudyApi Delete [{0}]", id));

                // Both statements run as one batch with the same @id parameter: the subject row
                // goes first, then every subjectexam row that refers to it; the returned value is
                // the affected-row count Dapper reports for the batch.
                int result = await _subjectRepo.Connection.ExecuteAsync(
                    "delete from subject where id=@id; delete from subjectexam where subjectid=@id",
                    new { id = id });

                _log.Debug(string.Format("ClinicalStudyApi Deleted [{0}]", id));
                return Json(result);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        /// <summary>
        /// Links an exam to a subject by adding one subjectexam row; both values are simple
        /// parameters, bound by Web API from the URI, and whether the pair is valid or already
        /// present is left to the database, whose rejection surfaces as an Error result.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> AddExamToSubject(int subjectid, string examuid)
        {
            try
            {
                _log.Debug(string.Format("ClinicalStudyApi AddExamToSubject [{0}][{1}]", subjectid, examuid));

                int rows = await _subjectRepo.Connection.ExecuteAsync(
                    @"INSERT INTO subjectexam (
                        SubjectID,
                        ExamUID
                        )
                        VALUES(
                            @id,
                            @examuid
                        );",
                    new { id = subjectid, examuid = examuid });

                _log.Debug(string.Format("ClinicalStudyApi AddExamToSubject done [{0}][{1}]", subjectid, examuid));
                // True when the insert added at least one row.
                return Json(rows > 0);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        /// <summary>
        /// performs a query over the 
        /// subject table, ordered by code 
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="details"></param>
        /// <returns>Subject(s)</returns>
        private async Task<System.Collections.Generic.IEnumerable<Subject>> QueryInternal(System.Linq.Expressions.Expression<Func<Subject, bool>> expression, bool details = false)
        {
            System.Collections.Generic.IEnumerable<Subject> subjects = null;

            // The detailed branch joins three related tables for each subject; the plain branch
            // reads the subject table alone and leaves those relations unloaded.
            if (details)
            {
                // includes for each subject its
                //  - Patient
                //  - Exams
                //  - Study
                subjects = await _subjectRepo.FindAllAsync<Patient, Exam, ClinicalStudy>(expression, s => s.Patient, s => s.Exams, s => s.Study);
            }
            else
            {
                subjects = await _subjectRepo.FindAllAsync(expression);
            }

            // Sorting happens in memory after the load, and ToArray fixes the result, so every
            // caller gets an array ordered by Code as strings, e.g. S10 before S2; a null from the
            // repository would throw here and end in the caller's Error.
            return subjects.OrderBy(s=>s.Code).ToArray();
        }
    }
}

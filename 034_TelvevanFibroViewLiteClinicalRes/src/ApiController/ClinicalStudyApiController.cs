/*
 * Serves clinical studies over HTTP. Every read action turns its input into a predicate on
 * ClinicalStudy and passes it to QueryInternal, which asks the repository for matching rows and,
 * when details are requested, also loads each study's subjects. Query rebuilds the predicate from
 * a serialized expression tree in the request body, while GetById, GetByCode and GetAll build it
 * in code. Writes go straight through the repository's connection: Update and Create stamp the
 * current UTC time first, and Create reads the new row back by the key it got. Each action catches
 * any exception and returns it through Error, so no exception leaves the controller.
 */
namespace Telvevan.FibroViewLite.ClinicalResearch.ApiController
{
    using System;
    using System.Linq;
    using System.Web.Http;
    using System.Net.Http;
    using System.Threading.Tasks;

    using Newtonsoft.Json;
    using Dapper.Contrib.Extensions;
    using MicroOrm.Dapper.Repositories;

    using Telvevan.Core;
    using Telvevan.Core.Data;
    using Telvevan.Core.ApiService;
    using Dapper;

    /// <summary>
    /// ClinicalStudyApiController api controller
    /// =========================================
    /// 
    /// provides action methods
    /// 
    /// [Query]
    /// [Update]
    /// [Create]
    /// [Delete]
    /// </summary>
    public class ClinicalStudyApiController : ApiControllerBase
    {
        /// <summary>
        /// Bound to the single connection opened in the constructor; every action of this
        /// controller instance reads and writes through it, including the raw Connection used for
        /// update, insert and delete.
        /// </summary>
        private IDapperRepository<ClinicalStudy> _repo = null;
        private IServiceContainer _container = null;

        /// <summary>
        /// Used only by Query to read the request body; TypeNameHandling.Objects lets the JSON name
        /// the concrete node type of each object, those names are resolved through
        /// ExpressionNodeBinder, and date strings are parsed as DateTimeOffset rather than
        /// DateTime.
        /// </summary>
        protected JsonSerializerSettings JsonSerializerSettings { get; set; } = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.DateTimeOffset,
            TypeNameHandling = TypeNameHandling.Objects,
            Binder = new ExpressionNodeBinder()
        };

        public ClinicalStudyApiController(IServiceContainer container, ILogger log, IConfiguration config)
            : base(log, config)
        {
            _container = container;
            // The provider serves only to open the connection handed to the repository; the
            // connection and the MySQL dialect are passed as named parameters for the repository's
            // construction.
            IDBProvider provider = _container.Resolve<IDBProvider>();

            _repo = _container.Resolve<IDapperRepository<ClinicalStudy>>(
                new NamedParameter("connection", provider.CreateConnection()),
                new NamedParameter("sqlConnector", MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL));
        }

        /// <summary>
        /// implements ICollection type search for clinical studies
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> Query(HttpRequestMessage request, bool details = false)
        {
            try
            {
                // The whole body must be the JSON form of a Serialize.Linq expression node
                // describing a predicate over ClinicalStudy; if it does not deserialize or
                // convert, the catch returns Error.
                string queryString = await request.Content.ReadAsStringAsync();
                var node = JsonConvert.DeserializeObject<Serialize.Linq.Nodes.ExpressionNode>(queryString, JsonSerializerSettings);

                var expression = node.ToExpression<Func<ClinicalStudy, bool>>();

                // The rebuilt expression goes to the Info log, unlike the other messages here, so
                // every ad-hoc query is recorded even when Debug output is off.
                _log.Info(string.Format("Query Expression: {0}", expression));
                _log.Debug(string.Format("Query Content: {0}", node));

                var studies = await QueryInternal(expression, details);

                // studies?.Count() yields null instead of throwing if the repository returned
                // null, so the log line cannot fail.
                _log.Debug(string.Format("ClinicalStudyApi Query [{0}][{1} patients found]", expression, studies?.Count()));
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
        /// <param name="details"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetById(int id, [FromUri] bool details = false)
        {
            try
            {
                _log.Debug(string.Format("ClinicalStudyApi GetById [{0}]", id));

                // The id filter still goes through QueryInternal so details work as in the other
                // reads; FirstOrDefault gives null when no study has this id, and that null is
                // returned as JSON rather than as a not-found status.
                var query = await QueryInternal(s => s.ID == id, details);

                ClinicalStudy study = query.FirstOrDefault();

                _log.Debug(string.Format("ClinicalStudyApi GetById [{0}][{1} found]", id, study));
                return Json(study);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        /// <summary>
        /// searches a clincial study via its code
        /// </summary>
        /// <param name="code"></param>
        /// <param name="details"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetByCode(string code, bool details = false)
        {
            try
            {
                _log.Debug("ClinicalStudyApi GetByCode [" + code + "]");

                // Codes are matched exactly and not assumed unique, so a list is returned,
                // possibly empty.
                var studies = await QueryInternal(s => s.Code == code, details);

                _log.Debug(string.Format("ClinicalStudyApi GetByCode [{0}][{1} records found]", code, studies?.Count()));
                return Json(studies);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        /// <summary>
        /// returns all studies
        /// </summary>
        /// <param name="details"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetAll(bool details = false)
        {
            try
            {
                _log.Debug("ClinicalStudyApi GetAll");

                // ID >= 0 matches every study whose id is not negative and lets GetAll reuse the
                // same predicate path as the other reads.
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
        /// updates a clincial study
        /// </summary>
        /// <param name="study"></param>
        /// <returns>true or false</returns>
        [HttpPost]
        public async Task<IHttpActionResult> Update([FromBody]ClinicalStudy study)
        {
            try
            {
                _log.Debug(string.Format("ClinicalStudyApi Update [{0}]", study));

                // Set on the incoming object before writing, so the stored row carries the
                // server's UTC time of the change whatever the client sent.
                study.Timestamp = DateTime.UtcNow;

                // Dapper.Contrib writes the mapped columns of the row with the entity's key and
                // returns false when no row was updated, for example for an ID that does not
                // exist.
                bool result = await _repo.Connection.UpdateAsync(study);

                _log.Debug(string.Format("ClinicalStudyApi Updated [{0}]", result));

                return Json(result);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        /// <summary>
        /// create a new clinical study 
        /// </summary>
        /// <param name="study"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> Create([FromBody]ClinicalStudy study)
        {
            try
            {
                _log.Debug(string.Format("ClinicalStudyApi Create [{0}]", study));

                study.Timestamp = DateTime.UtcNow;

                // InsertAsync returns the key generated for the new row.
                int result = await _repo.Connection.InsertAsync(study);

                _log.Debug(string.Format("ClinicalStudyApi Created [{0}]", result));

                // With a positive key the row is read back, so the client gets it as stored with
                // its new ID; otherwise an empty JSON object is returned instead of the study.
                if (result > 0)
                {
                    // FindAsync loads the study alone, without the subject join used in the
                    // detailed reads.
                    ClinicalStudy added = await _repo.FindAsync(s => s.ID == result);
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
        /// delete a clinicalstudy
        /// </summary>
        /// <param name="id">study id</param>
        /// <returns>number of deleted rows</returns>
        [HttpDelete]
        public async Task<IHttpActionResult> Delete(int id)
        {
            try
            {
                _log.Debug(string.Format("ClinicalStudyApi Delete [{0}]", id));

                // The id is bound as a parameter; the JSON result is the affected row count, so 0
                // means no study had that id.
                int result = await _repo.Connection.ExecuteAsync(
                    "delete from clinicalstudy where id=@id",
                    new { id = id });

                return Json(result);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }


        /// <summary>
        /// performs a query over the 
        /// clinicalstudy table 
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="withDetails"></param>
        /// <returns>ClinicalStudy(s)</returns>
        private async Task<System.Collections.Generic.IEnumerable<ClinicalStudy>> QueryInternal(
            System.Linq.Expressions.Expression<Func<ClinicalStudy, bool>> expression, bool? withDetails = false)
        {
            System.Collections.Generic.IEnumerable<ClinicalStudy> studies = null;

            // withDetails is a nullable bool, so only an explicit true selects the joined load;
            // false and null both take the plain query.
            if (withDetails == true)
            {
                // FindAllAsync<Subject> includes the subjects of each study
                studies = await _repo.FindAllAsync<Subject>(expression, s => s.Subjects);
            }
            else
            {
                // Plain query over the clinicalstudy table, without the subjects join.
                studies = await _repo.FindAllAsync(expression);
            }

            // Rows come back in repository order, unlike the subject controller, which sorts by
            // code.
            return studies;
        }
    }
}

/*
 * Serves reporting Web API endpoints: exam counts per date, lists of stiffness and CAP values,
 * report indication info and images, and one elastic image string per exam. Statistic and
 * elastic-image actions run SQL directly through Dapper on the ExamRepo connection. Indication
 * info and images go to a reporting service resolved from the container when the controller is
 * built. Every action catches exceptions and returns them through Error, so failures come back as
 * results rather than escaping.
 */
using Dapper;
using Telvevan.Business.Service;
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Service;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;

namespace Telvevan.FibroViewLite.Controllers
{
    public class ReportingApiController : ApiControllerBase
    {
        private IDbContext _dbContext;
        private readonly IReportApiService reportingService;
        public ReportingApiController(IServiceContainer serviceContainer, IDbContext dbCxt) : base(serviceContainer)
        {
            _dbContext = dbCxt;
            // The service is resolved once per controller instance and reused by the indication
            // actions.
            reportingService = serviceContainer.Resolve<IReportApiService>();
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetExamStatisticsReport()
        {
            try
            {
                // Counts exams per stored Date value, newest first, and skips rows with no date;
                // DATE() returns only the date portion as ExamDate.
                var sqlTxt = "SELECT COUNT(*) AS ExamCount, DATE(Date) ExamDate FROM exam WHERE Date IS NOT NULL GROUP BY Date ORDER BY Date DESC";
                var result = await _dbContext.ExamRepo.Connection.QueryAsync<ExamStatistic>(sqlTxt);
                return Json(result);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {

            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetStiffnessStatisticsReport()
        {
            try
            {
                // Each value is divided by 10 before it is returned, so a stored 85 comes back as
                // 8.5.
                var sqlTxt = "SELECT StiffnessMedianValue/10 AS Stiffness FROM exam WHERE StiffnessMedianValue IS NOT NULL";
                // The result is a flat list with one number per exam that has a value, and no
                // grouping; the client builds any distribution.
                var result = await _dbContext.ExamRepo.Connection.QueryAsync<double>(sqlTxt);
                return Json(result);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {

            }
        }



        [HttpGet]
        public async Task<IHttpActionResult> GetCapStatisticsReport()
        {
            try
            {
                var sqlTxt = "SELECT CAPMedian AS Cap FROM exam WHERE CAPMedian IS NOT NULL";
                var result = await _dbContext.ExamRepo.Connection.QueryAsync<double>(sqlTxt);
                return Json(result);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {

            }
        }

        [HttpGet]
        public IHttpActionResult GetReportIndicationsInfo()
        {
            try
            {
                // Whatever the service returns is passed through unchanged inside an Ok result.
                return Ok(reportingService.GetAllReportIndicationsInfo());
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [HttpPost]
        public IHttpActionResult SaveReportIndicationsInfo(IEnumerable<ReportIndicationsInfo> reportIndicationsInfos)
        {
            try
            {
                return Ok(reportingService.SaveReportIndicationsInfo(reportIndicationsInfos));
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> SaveReportIndicationsImage(Dictionary<string, string> keyValuePairs)
        {
            try
            {
                // All three keys must be present; a missing key of any of them returns the same
                // error message, and no save is attempted.
                if (!keyValuePairs.TryGetValue("imageBase64", out string imageBase64))
                {
                    return Error("图片数据为空");
                }
                if (!keyValuePairs.TryGetValue("imageName", out string imageName))
                {
                    return Error("图片数据为空");
                }
                if (!keyValuePairs.TryGetValue("fullName", out string fullName))
                {
                    return Error("图片数据为空");
                }

                await Task.Delay(10);
                // The argument order is image data, full name, then image name, which differs from
                // the order the keys are checked.
                bool ret = reportingService.SaveReportIndicationsImage(imageBase64, fullName, imageName);
                return Ok(ret);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {

            }
        }

        /// <summary>
        /// 根据检查Id, 获取弹性图像
        /// </summary>
        /// <param name="examId"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("report/GetReportElasticImageSingle/{examId}")]
        public async Task<IHttpActionResult> GetReportElasticImageSingle(string examId)
        {
            try
            {
                // The exam id is bound as a parameter, not spliced into the SQL text.
                var sqlTxt = $"SELECT ElasticImage FROM exam_elasticimage Where ExamId = @ExamId";
                var result = await _dbContext.ExamRepo.Connection.QuerySingleOrDefaultAsync<string>(sqlTxt, new
                {
                    ExamId = examId
                });
                // When no row matches, an empty string is returned instead of null. If more than
                // one row matches, QuerySingleOrDefaultAsync throws, and the catch turns that into
                // an Error result.
                return Json(result ?? string.Empty);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {

            }
        }


        [HttpPost]
        [Route("report/SetReportElasticImageSingle")]
        public async Task<IHttpActionResult> SetReportElasticImageSingle(object obj)
        {
            try
            {
                if (obj == null)
                {
                    return BadRequest("Parameter error");
                }
                // The bound body is turned back into text and parsed as a JObject, so a body that
                // is not a JSON object throws and reaches the catch.
                var rex = JObject.Parse(obj.ToString());
                var index = rex.Value<string>("ExamId");
                var imgStr = rex.Value<string>("ElasticImage");

                // Both ExamId and ElasticImage must be present; if either is absent, the request
                // is answered with BadRequest.
                if (index != null && imgStr != null)
                {
                    // REPLACE INTO first deletes any row that conflicts on a unique key and then
                    // inserts the new one. Timestamp is set to the current UTC time on every save.
                    var sqlTxt = $" replace into exam_elasticimage(ExamId, ElasticImage,Timestamp) VALUES (@ExamId, @ElasticImage, utc_timestamp());";
                    var recount = await _dbContext.ExamRepo.Connection.ExecuteAsync(sqlTxt, new
                    {
                        ExamId = index,
                        ElasticImage = imgStr,
                    });

                    // REPLACE reports 1 affected row for a plain insert and 2 when it replaces an
                    // existing row, so any positive count means success.
                    if (recount > 0)
                    {
                        return Ok(true);
                    }
                    return Ok(false);
                }
                return BadRequest("Parameter error");

            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {

            }
        }
    }
}

/*
 * Serves data-management queries. Two POST actions take a local time window, a user ID and a
 * client filter dictionary, look up the devices of the user's institutions, and run one SQL SELECT
 * over a view through Dapper. GetDataManageSql builds that SELECT as text: it inlines the UTC time
 * range and the quoted device serial numbers, and turns the Indications, CAP, E and examOrgan
 * filters into further AND clauses. RangeSql rewrites each CAP or E range so that its numbers
 * travel as parameters in the same DynamicParameters object the caller then passes to QueryAsync.
 * QueryByTime returns de-duplicated rows with indication codes mapped to display names,
 * QueryByKanbanInfo returns the rows as GZip-compressed JSON, and ProcessDataAsync fills one row's
 * lab values and score results from the patient score service.
 */
using Dapper;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Business.Service;
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Results;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Telvevan.FSConnect.DataManagement.Controller
{
    public class DataManagementController : ApiControllerBase
    {
        private IDataManagementDBContext _dbContext;
        private readonly IServiceContainer _container;
        private Business.Interface.UserCase.Interface.IDictionaryItemService _dictionaryItemService;
        private IPatientScoreService patientScoreService;
        private readonly IInstitutionBIService institutionBIService;
        private readonly Business.Interface.UserCase.Interface.IDictionaryService _dicService;

        /// <summary>
        /// The DB context and institution service arrive as constructor arguments. The patient
        /// score, dictionary item and dictionary services are resolved from the container once
        /// here, so each controller instance keeps the instances it resolved.
        /// </summary>
        public DataManagementController(IDataManagementDBContext dbCxt, IServiceContainer container,IInstitutionBIService institutionBIService) : base(container)
        {
            _dbContext = dbCxt;
            _container = container;
            this.institutionBIService = institutionBIService;
            patientScoreService= container.Resolve<IPatientScoreService>();
            _dictionaryItemService = _container.Resolve<Business.Interface.UserCase.Interface.IDictionaryItemService>();
            _dicService = _container.Resolve<Business.Interface.UserCase.Interface.IDictionaryService>();
        }

        [HttpPost]
        public async Task<IHttpActionResult> QueryByTime(string startdateTime, string enddatetime,int userID, [FromBody]Dictionary<string, IEnumerable<string>> SearchValueDictionary)
        {
            try
            {
                // A non-positive user ID yields an empty list instead of an error. So does a user
                // with no institution records, and both checks happen before any date is parsed or
                // SQL is run.
                if (userID <= 0)
                {
                    return Ok(new List<DataManagementview>());
                }
                var userInstitution = await institutionBIService.GetUserInstitutionInfo(userID);
                if (userInstitution == null || userInstitution.Count() <= 0)
                {
                    return Ok(new List<DataManagementview>());
                }
                // DateTime.Parse throws on text it cannot read, and that exception reaches the
                // catch below. A value without an offset is taken as server local time, converted
                // to UTC and rewritten as text to the second, which GetDataManageSql puts straight
                // into the BETWEEN literal.
                DateTime startTime = DateTime.Parse(startdateTime);
                startTime = startTime.ToUniversalTime();
                startdateTime = startTime.ToString("yyyy-MM-dd HH:mm:ss");

                DateTime endTime = DateTime.Parse(enddatetime);
                endTime = endTime.ToUniversalTime();
                enddatetime = endTime.ToString("yyyy-MM-dd HH:mm:ss");
                _log.Info("DataMenagementApi Data Query");
                var parameters = new DynamicParameters();
                // parameters starts empty and is filled by GetDataManageSql with the range and
                // examOrgan values its SQL refers to, so this same object must be passed to
                // QueryAsync.
                var sql = await GetDataManageSql(startdateTime, enddatetime, SearchValueDictionary, userInstitution, "DataBoardView", parameters);
                _log.Info($"SQL  is running :SQL-- {sql}");
                var query = await _dbContext.DataMagementInfoRepo.Connection.QueryAsync<DataManagementview>(sql.ToString(), parameters);
                // Rows are grouped by ExamUid, keeping the first of each, and only then filtered
                // on IsDeleted. An exam whose first row is marked deleted therefore disappears
                // even if another row for it is not.
                query = query.GroupBy(x => x.ExamUid).Select(g=>g.First()).Where(x => x.IsDeleted == null).ToArray();
                List<DataManagementview> retResult = new List<DataManagementview>(query);
                // Dictionary 1 holds the indication codes; if the lookup returns null, the stored
                // codes are returned unchanged.
                var indicationItems = await _dicService.QueryItem((i) => i.DictionaryID == 1);
                if (indicationItems!=null)

                {

                    for (int i = 0; i < retResult.Count; i++)
                    {
                        if (!string.IsNullOrEmpty(retResult[i].Indication))
                        {
                            // The stored value is a comma-separated code list in which OTHER
                            // stands for the DI008new key. For example, "DI001,OTHER" splits into
                            // DI001 and DI008new, and the display values of the dictionary items
                            // with those keys are joined back with commas, in dictionary order
                            // rather than the row's order. Codes with no item are dropped, and if
                            // none matches, the original text stays.
                            var indicationValues = retResult[i].Indication.Replace("OTHER", "DI008new").Split(',');
                            var indications = indicationItems?.Where(allI => indicationValues.Any(li => li == allI.Key)).Select(ai => ai.DisplayValue);
                            if (indications != null && indications.Any())
                            {
                                retResult[i].Indication = string.Join(",", indications);
                            }
                        }
                    }
                }
                query = retResult;
                _log.Info($"query by time ,result count is : {query?.Count()}");
                return Ok(query);
            }
            catch (Exception e)
            {
                // Any exception, including an unreadable date or a range refused by RangeSql,
                // becomes the response built by Error.
                return this.Error(e);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> QueryByKanbanInfo(string startdateTime, string enddatetime,int userID, [FromBody]Dictionary<string, IEnumerable<string>> SearchValueDictionary)
        {
            try
            {
                // queryBytes stays null, and is returned as null, when the user ID is not
                // positive, the user has no institution, or the query yields no rows.
                byte[] queryBytes = null;
                if (userID <= 0)
                {
                    return Ok(queryBytes);
                }
                var userInstitution = await institutionBIService.GetUserInstitutionInfo(userID);
                if (userInstitution == null || userInstitution.Count() <= 0)
                {
                    return Ok(queryBytes);
                }
                DateTime startTime = DateTime.Parse(startdateTime);
                startTime = startTime.ToUniversalTime();
                startdateTime = startTime.ToString("yyyy-MM-dd HH:mm:ss");

                DateTime endTime = DateTime.Parse(enddatetime);
                endTime = endTime.ToUniversalTime();
                enddatetime = endTime.ToString("yyyy-MM-dd HH:mm:ss");
                _log.Info("DataMenagementApi Data Query，Method: QueryByKanbanInfo");
                var parameters = new DynamicParameters();
                // Reads from the DataManagementview view instead of DataBoardView. Unlike
                // QueryByTime, rows are not de-duplicated by ExamUid and indications are left as
                // codes.
                var sql = await GetDataManageSql(startdateTime, enddatetime, SearchValueDictionary, userInstitution, "DataManagementview", parameters);
                _log.Info($"SQL is running:SQL-- {sql}");

                var query = await _dbContext.DataMagementInfoRepo.Connection.QueryAsync<DataManagementview>(sql.ToString(), parameters);
                if (query != null && query.Count() > 0)
                {
                    query = query.Where(d => d.IsDeleted == null);
                   // Only rows with no IsDeleted value are serialized to JSON and then compressed
                   // with GZip into the returned byte array.
                   queryBytes= GZip.CompressString(JsonHelper.SerializeObject(query));
                };
                _log.Info($"query by time ,result count is : {query?.Count()}");
                return Ok(queryBytes);
            }
            catch (Exception e)
            {
                return this.Error(e);
            }
        }


        /// <summary>
        /// 获取sql
        /// </summary>
        /// <param name="startdateTime"></param>
        /// <param name="enddatetime"></param>
        /// <param name="SearchValueDictionary"></param>
        /// <param name="institutionDevices"></param>
        /// <param name="parameters">takes the values of the client's CAP, E and examOrgan filters</param>
        /// <returns></returns>
        private async Task<string> GetDataManageSql(string startdateTime, string enddatetime, Dictionary<string, IEnumerable<string>> SearchValueDictionary, IEnumerable<InstitutionDevice> institutionDevices, string dbView, DynamicParameters parameters)
        {
            // hasKey treats a null dictionary as having no keys, so none of the lookups below
            // index a null dictionary.
            Func<string, bool> hasKey = key => SearchValueDictionary?.Keys.Contains(key) ?? false;
            // The time range is inlined as text. Both values are dates the callers parsed and
            // reformatted, not the raw client strings.
            var sql = new StringBuilder($"Select * From {dbView} Where Date BETWEEN '{startdateTime}' and '{enddatetime}' ");
            var sns = institutionDevices.Select(p => p.SerialNumber).Distinct();
            //先左权限
            if (sns.Any())
            {
                // Each distinct serial number is wrapped in single quotes with inner quotes
                // doubled, so O'B becomes 'O''B', and the list limits rows to those devices. With
                // no serial numbers, no device clause is added.
                var serialnumbers = string.Join(",", sns.Select(s => "'" + s?.Replace("'", "''") + "'"));
                sql.Append(" AND DeviceSerialNumber IN (" + serialnumbers + ") ");
            }
            int count = 0;
            string sqlitemIndications = string.Empty;
            string sqlitemCAP = string.Empty;
            string sqlitemE = string.Empty;
            string returnStr = string.Empty;
            //症状人为指定
            if (SearchValueDictionary != null)
            {
                // A non-null dictionary with none of the four filter keys returns the time and
                // device SQL at once. A null dictionary skips the whole filter block, giving the
                // same result.
                if (!new[] { "Indications", "CAP", "E", "examOrgan" }.Any(hasKey))
                    return sql.ToString();
            // Indication keys are mapped to display values through dictionary 1 and matched
            // against the indication column as ORed equalities. For keys DI001 and DI002 with
            // display values A and B, this gives "indication='A' or indication='B'", appended as
            // "and (...)". A DI000 key or an empty key clears the clause and stops the loop, so no
            // indication filter applies; keys with no dictionary item are skipped.
            var SYZNames = hasKey("Indications") ? SearchValueDictionary["Indications"] : null;
            if (SYZNames != null)
            {
                var indicationItems = await _dictionaryItemService.Query(d => d.DictionaryID == 1, false);
                foreach (var item in SYZNames)
                {
                    if (!string.IsNullOrEmpty(item))
                    {
                        if (item == "DI000")
                        {
                            sqlitemIndications = "";
                            break;
                        }
                        returnStr = indicationItems.Where(d => d.Key == item)?.FirstOrDefault()?.DisplayValue;
                        if (!string.IsNullOrEmpty(returnStr))
                        {
                            var escapedValue = returnStr.Replace("'", "''");
                            if (count == 0)
                            {
                                sqlitemIndications = $" indication='{escapedValue}' ";
                            }
                            else
                            {
                                sqlitemIndications = $"{sqlitemIndications} or indication='{escapedValue}' ";
                            }
                            count += 1;
                        }

                    }
                    else
                    {
                        sqlitemIndications = "";
                        break;
                    }
                }
                // count only records whether the first indication equality has been written, so it
                // is cleared once the indication clause is done.
                count = 0;
                if (!string.IsNullOrEmpty(sqlitemIndications.ToString()))
                {
                    sql = new StringBuilder($"{sql} and ({sqlitemIndications})");
                }
            }
            // Each CAP range is rendered twice by RangeSql, once against CAPMedian and once
            // against EnhancedCapMean, and all pieces are ORed. For "CAP >= 238 and CAP < 259"
            // with no parameters yet, this yields "CAPMedian >= @range0 and CAPMedian < @range1 or
            // EnhancedCapMean >= @range2 and EnhancedCapMean < @range3". Because AND binds tighter
            // than OR in SQL, each range stays a unit inside the enclosing parentheses. An empty
            // range drops the whole CAP filter.
            var CAPS = hasKey("CAP") ? SearchValueDictionary["CAP"] : null;
            if (CAPS != null)
            {
                foreach (var item in CAPS)
                {
                    if (!string.IsNullOrEmpty(item))
                    {
                        var oldCap = RangeSql(item, "CAP", "CAPMedian", parameters);
                        var newCap = RangeSql(item, "CAP", "EnhancedCapMean", parameters);
                        if (!string.IsNullOrEmpty(sqlitemCAP.ToString()))
                        {
                            sqlitemCAP = $"{sqlitemCAP} or {oldCap} or {newCap}";
                        }
                        else
                        {
                            sqlitemCAP = $"{oldCap} or {newCap}";
                        }
                    }
                    else
                    {
                        sqlitemCAP = "";
                        break;
                    }
                }
                if (!string.IsNullOrEmpty(sqlitemCAP.ToString()))
                {
                    sql = new StringBuilder($"{sql} and ({sqlitemCAP})");
                }
            }
            // E ranges work the same way but against StiffnessMedianValue alone. Their parameter
            // names continue from the count left by the CAP ranges, so no name repeats.
            var Es = hasKey("E") ? SearchValueDictionary["E"] : null;
            if (Es != null)
            {
                foreach (var item in Es)
                {
                    if (!string.IsNullOrEmpty(item))
                    {
                        var oldE = RangeSql(item, "E", "StiffnessMedianValue", parameters);
                        if (!string.IsNullOrEmpty(sqlitemE.ToString()))
                        {
                            sqlitemE = $"{sqlitemE} or {oldE}";
                        }
                        else
                        {
                            sqlitemE = oldE ?? "";
                        }
                    }
                    else
                    {
                        sqlitemE = "";
                        break;
                    }
                }
                if (!string.IsNullOrEmpty(sqlitemE.ToString()))
                {
                    sql = new StringBuilder($"{sql} and ({sqlitemE})");
                }
            }
            // Only the first examOrgan value is used, and it is passed as a parameter rather than
            // inlined.
            var examOrgan = (hasKey("examOrgan") ? SearchValueDictionary["examOrgan"] : null)?.FirstOrDefault();
            if (examOrgan != null)
            {
                sql.Append(" and examOrgan=@examOrgan");
                parameters.Add("examOrgan", examOrgan);
            }
        }
            return sql.ToString();
        }

        /// <summary>
        /// The SQL of a CAP or E range the client sends (e.g. "CAP >=  238 and CAP <  259", "E >= 73 and E < 97"):
        /// the field becomes the given column and each number a parameter; any other word is refused.
        /// </summary>
        private static string RangeSql(string range, string field, string column, DynamicParameters parameters)
        {
            // The pattern splits the text into words and single non-space characters, so ">=" is
            // handled as ">" then "=", and the whitespace between matches is kept as it is.
            return Regex.Replace(range, @"\w+|\S", token =>
            {
                if (token.Value == field)
                    return column;
                if (token.Value.All(char.IsDigit))
                {
                    // Each name comes from the number of parameters already in the object, so
                    // successive numbers across calls get @range0, @range1 and so on. int.Parse
                    // throws on a value beyond the int range. A decimal such as 7.5 is refused,
                    // because the dot is not an allowed token.
                    var name = "@range" + parameters.ParameterNames.Count();
                    parameters.Add(name, int.Parse(token.Value));
                    return name;
                }
                // The match is case sensitive: "and" and "between" pass, but "AND" does not. Any
                // token outside this list, other than the field name, throws, and the calling
                // action turns that into an error response.
                if (new[] { "<", ">", "=", "and", "between", "NULL" }.Contains(token.Value))
                    return token.Value;
                throw new ArgumentException($"Not a {field} range: {range}");
            });
        }
        //相关的数据处理方法
        public async Task ProcessDataAsync(DataManagementview manage)
        {
            // Fills the given row in place. With no patient ID, no score list or no score, nothing
            // is changed.
            if (manage.Patientid!=null)
            {
                var patientscores = await this.patientScoreService.GetPatientScore(manage.Patientid.ToInt(), manage.ExamUid);
                if (patientscores!=null && patientscores.Value!=null)
                {
                    var patientScores = patientscores.Value;
                       // Only the most recent score by DateTime is used.
                       var patientScore =patientScores.OrderByDescending(ps=>ps.DateTime).FirstOrDefault();
                        if (patientScore!=null)
                        {
                          var scoreCalculatorRecord = await patientScoreService.GetScoreCaculatorRecord(patientScore.RecordID);
                        // Lab values are copied only when the calculator record exists and its
                        // Key.Key equals true. Each lab field is set to the Result of the first
                        // detail of its type, or null when there is none.
                        if (scoreCalculatorRecord != null && Equals(true, scoreCalculatorRecord.Key.Key))
                        {
                            var scoreDetails = scoreCalculatorRecord.Value.ScoreDetail;

                            var ast = scoreDetails?.Where(p => p.MedicalType == MedicalIndexIllustrateEnum.AST).FirstOrDefault();
                            manage.AST = ast?.Result.ToString();

                            var alt = scoreDetails?.Where(p => p.MedicalType == MedicalIndexIllustrateEnum.ALT).FirstOrDefault();
                            manage.ALT = alt?.Result.ToString();

                            var alb = scoreDetails?.Where(p => p.MedicalType == MedicalIndexIllustrateEnum.ALB).FirstOrDefault();
                            manage.ALB = alb?.Result.ToString();

                            var plt = scoreDetails?.Where(p => p.MedicalType == MedicalIndexIllustrateEnum.PLT).FirstOrDefault();
                            manage.PLT = plt?.Result.ToString();

                            var tbil = scoreDetails?.Where(p => p.MedicalType == MedicalIndexIllustrateEnum.TBIL).FirstOrDefault();
                            manage.TBIL = tbil?.Result.ToString();
                        }
                        
                        // The score results are copied whether or not the lab values were. Each
                        // comes from the first entry with the matching key and is left null when
                        // the key is absent.
                        var FAST = patientScore?.ScoreResult?.Where(s => s.Key == ScoreIllustrateEnum.FAST).FirstOrDefault()?.Value;
                        var AMAP = patientScore?.ScoreResult?.Where(s => s.Key == ScoreIllustrateEnum.AMAP).FirstOrDefault()?.Value;
                        var FIB4 = patientScore?.ScoreResult?.Where(s => s.Key == ScoreIllustrateEnum.FIB4).FirstOrDefault()?.Value;
                        var Agile3 = patientScore?.ScoreResult?.Where(s => s.Key == ScoreIllustrateEnum.AGILE3).FirstOrDefault()?.Value;
                        var Agile4 = patientScore?.ScoreResult?.Where(s => s.Key == ScoreIllustrateEnum.AGILE4).FirstOrDefault()?.Value;
                        manage.FAST = FAST?.ToString();
                        manage.AMAP = AMAP?.ToString();
                        manage.FIB4 = FIB4?.ToString();
                        manage.Agile4 = Agile4?.ToString();
                        manage.Agile3 = Agile3?.ToString();
                    }
                }
            }
        }
    }
}

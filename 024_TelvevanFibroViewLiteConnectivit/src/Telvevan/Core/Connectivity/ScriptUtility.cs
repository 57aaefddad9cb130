/*
 * Gathers helper operations behind one object: text trimming and format sniffing, date formatting,
 * Base64 and hash encodings, a single-row database query, a token-guarded HTTP upload, liver score
 * requests, and device and institution lookups. The constructor resolves most services from the
 * container once, while the calling, dictionary and PPE services are resolved on each call. The
 * upload path runs PostParameterUseToken, then CheckToken (which builds its secret through
 * EncryptAES, DecodeKeyIv and GetNow), then GetImageXY. Many methods block on asynchronous results
 * with .Result. Failures are handled method by method: some are logged and swallowed, some come
 * back as strings, and some are rethrown.
 */
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Business.Service.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Model;
using Newtonsoft.Json;
using Dapper;
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Diagnostics;
using System.Dynamic;
using System.Xml.Linq;
using System.Net.Http;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using MySql.Data.MySqlClient;
using Oracle.ManagedDataAccess.Client;
using System.Windows;
using Telvevan.FibroViewLite.Client;
using Org.BouncyCastle.Crypto.Digests;
using System.IO;
using IdentityModel.Client;
using Polly;
using System.Security.Cryptography;
using Telvevan.FibroViewLite.ExpertInstitution.Client;

namespace Telvevan.Core.Connectivity
{
    public class ScriptUtility
    {
        /// <summary>
        /// Kept so QueueCallingItem and the other per-call lookups can resolve services on demand.
        /// </summary>
        private IServiceContainer _container;
        private readonly ILogger _log;
        /// <summary>
        /// Not assigned by the constructor, so it holds null unless set elsewhere.
        /// </summary>
        private IPatientScoreService _scoreMedicalService;
        /// <summary>
        /// Used by SaveScoreData and CreateScoreTask to create and compute score data.
        /// </summary>
        private IPatientScoreService _patientScoreService;
        private IMessageHubProxy _msgHub;
           
        private readonly Business.Interface.UserCase.Interface.IWorklistService _worklistService;
        private readonly Business.Service.Interface.IExamService _examService;
        /// <summary>
        /// Provides the device property lookups used by GetDevicesByPropertyValue and
        /// GetInstitutionByDeviceSN.
        /// </summary>
        private readonly IDevicePropertyProxy _devicePropertyService;

        /// <summary>
        /// Resolves the logger, score, worklist, exam, device property and institution services
        /// once, up front. If any Resolve throws, construction fails before the object exists.
        /// </summary>
        public ScriptUtility(IServiceContainer container, IMessageHubProxy proxy)
        {
            _container = container;
            _msgHub = proxy;
            _log = _container.Resolve<ILogger>();
            _patientScoreService = _container.Resolve<IPatientScoreService>();

            _worklistService = _container.Resolve<Business.Interface.UserCase.Interface.IWorklistService>();
            _examService = _container.Resolve<Business.Service.Interface.IExamService>();
            _devicePropertyService = container.Resolve<IDevicePropertyProxy>();
            // Its field is declared further down; it is used only by GetInstitutionByDeviceSN.
            _institutionService = container.Resolve<IInstitutionService>();
        }

        /// <summary>
        /// Parses the XML, converts the root element to JSON, then reads that JSON back as an
        /// ExpandoObject, so scripts can reach elements as dynamic members. The root name becomes
        /// the single top-level member: "&lt;a&gt;&lt;b&gt;1&lt;/b&gt;&lt;/a&gt;" gives an object
        /// whose a.b is "1".
        /// </summary>
        public object ParseXml(string xml)
        {
            var json = JsonConvert.SerializeXNode(XDocument.Parse(xml).Root);
            return JsonConvert.DeserializeObject<ExpandoObject>(json);
        }

        /// <summary>
        /// Only inspects the first non-whitespace character, so the text is not validated as XML.
        /// </summary>
        public bool IsXml(string text)
        {
            return text.TrimStart().StartsWith("<");
        }

        /// <summary>
        /// Only a leading "{" counts, so a top-level JSON array that starts with "[" returns false.
        /// </summary>
        public bool IsJson(string text)
        {
            return text.TrimStart().StartsWith("{");
        }

        public bool IsArray(object obj)
        {
            // ExpandoObject implements IEnumerable over its key/value pairs, so without this check
            // a parsed JSON object would be reported as an array.
            if (obj is System.Dynamic.ExpandoObject)
            {
                return false; // 如果是 ExpandoObject，则不是数组Json
            }
            // Strings are enumerable over their characters, so they are excluded explicitly.
            return obj is IEnumerable && !(obj is string);
        }

        /// <summary>
        /// Null or empty input is returned unchanged. Otherwise every leading and trailing
        /// occurrence of the character is removed: "--a--" trimmed with '-' gives "a".
        /// </summary>
        public string Trim(string content, char trim)
        {
            if (string.IsNullOrEmpty(content))
            {
                return content;
            }
            return content.Trim(trim);
        }

        /// <summary>
        /// Same null and empty guard as Trim, but only the trailing occurrences are removed.
        /// </summary>
        public string TrimEnd(string content, char trim)
        {
            if (string.IsNullOrEmpty(content))
            {
                return content;
            }
            return content.TrimEnd(trim);
        }

        /// <summary>
        /// Same null and empty guard as Trim, but only the leading occurrences are removed.
        /// </summary>
        public string TrimStart(string content, char trim)
        {
            if (string.IsNullOrEmpty(content))
            {
                return content;
            }
            return content.TrimStart(trim);
        }

        /// <summary>
        /// The format follows .NET date format strings and uses the machine's local time.
        /// </summary>
        public string Now(string format)
        {
            return DateTime.Now.ToString(format);
        }

        public string UtcNow(string format)
        {
            DateTime.UtcNow.ToString(format);
            return DateTime.UtcNow.ToString(format);
        }

        /// <summary>
        /// ToLocalTime treats a Utc or Unspecified date as UTC and converts it; a date whose Kind
        /// is Local is formatted unchanged.
        /// </summary>
        public string FormatDateLocal(DateTime date, string format)
        {
            return date.ToLocalTime().ToString(format);
        }

        /// <summary>
        /// Formats the date exactly as passed, with no time zone conversion.
        /// </summary>
        public string FormatDate(DateTime date, string format)
        {
            return date.ToString(format);
        }

        public bool IsNullOrEmpty(string str)
        {
            return string.IsNullOrEmpty(str);
        }

        /// <summary>
        /// Stamps the item with the current local time and its offset. Any failure, including a
        /// failure to resolve the calling service, is logged and not rethrown, so the caller cannot
        /// tell whether queuing happened.
        /// </summary>
        public void QueueCallingItem(string worklistUid, string content, string location, string eventId, string name, string code, string checkinNo, string contact)
        {
            try
            {
                _container.Resolve<IHISCallingService>().Queue(new FibroViewLite.Client.CallingItem
                {
                    WorklistUid = worklistUid,
                    Content = content,
                    Location = location,
                    TimeStamp = new DateTimeOffset(DateTime.Now),
                    CheckinNo = checkinNo,
                    Code = code,
                    Contact = contact,
                    EventId = eventId,
                    Name = name,
                });
            }
            catch (Exception e)
            {
                _log.Error(e);
            }
        }

        public void SendMessage(string fromName, string toName, string msgType, string title, object content)
        {
            // When the hub is not connected the message is silently dropped and no error is
            // raised.
            if (_msgHub.IsConnected)
            {
                _msgHub.SendMessage(new SendMessages()
                {
                    FromName = fromName,
                    ToName = toName,
                    MessageType = msgType,
                    Title = title,
                    Content = content,
                });
            }
        }

        /// <summary>
        /// Invalid Base64 input makes Convert.FromBase64String throw a FormatException to the
        /// caller.
        /// </summary>
        public string Base64ToUTF8String(string source)
        {
            byte[] bytes = Convert.FromBase64String(source);  // 使用传入的字符串
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// utf8 to Base64
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public string UTF8StringToBase64(string source)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(source));
        }

        /// <summary>
        /// Unlike GetSerializeJson, a null object yields null here rather than the JSON text
        /// "null".
        /// </summary>
        public string ObjectToJson(object obj)
        {
            if (obj != null)
            {
                return JsonConvert.SerializeObject(obj);
            }
            return null;
        }

        /// <summary>
        /// Empty or null input is returned as is; anything else is passed to Md5.MD5Str.
        /// </summary>
        public string MD5String(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                return source;
            }
            return Telvevan.Core.Md5.MD5Str(source);
        }

        /// <summary>
        /// 对文本进行MD5加密
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public string MD5StringToByte(string source)
        {
            // The bytes are encoded before the try block, so a null source throws to the caller
            // instead of returning null.
            var inputBytes = Encoding.UTF8.GetBytes(source);
            string result = null;
            char[] itoh16 = { '0', '1', '2', '3', '4', '5', '6', '7',
                                '8', '9', 'a', 'b', 'c', 'd', 'e', 'f' };
            try
            {
                using (MD5 md5 = MD5.Create())
                {
                    byte[] hashValue = md5.ComputeHash(inputBytes);

                    //对结果的16字节加密数据，进行转换拼接
                    char[] byte16Buf = new char[16 * 2];
                    int index = 0;
                    // Turns each of the 16 hash bytes into two lowercase hex characters, high
                    // nibble first. The byte 0xA7 gives itoh16[10] = 'a' followed by itoh16[7] =
                    // '7', and the full result is 32 characters long.
                    for (var i = 0; i < 16; i++)
                    {
                        byte tmp = hashValue[i];
                        byte16Buf[index++] = itoh16[(tmp >> 4) & 0xf];
                        byte16Buf[index++] = itoh16[tmp & 0xf];
                    }
                    result = new string(byte16Buf);
                }
                return result;
            }
            catch (Exception) { return result; }

        }

        public string GetSerializeJson(Object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// Null or empty input returns an empty string instead of the digest of empty data.
        /// </summary>
        public string ComputeSm3Hash(string input)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);

            // Uses the BouncyCastle SM3 digest, which produces 32 bytes. The result is therefore
            // 64 uppercase hex characters once BitConverter's dashes are removed.
            SM3Digest digest = new SM3Digest();
            digest.BlockUpdate(inputBytes, 0, inputBytes.Length);

            byte[] hashBytes = new byte[digest.GetDigestSize()];
            digest.DoFinal(hashBytes, 0);

            return BitConverter.ToString(hashBytes).Replace("-", "").ToUpper(); ;;
        }

        /// <summary>
        /// Hashes the object's JSON serialization, so two objects give the same hash only when they
        /// serialize to identical text.
        /// </summary>
        public string MD5Object(Object obj)
        {
            var stringObj = JsonConvert.SerializeObject(obj);
            byte[] input = System.Text.Encoding.UTF8.GetBytes(stringObj);
            string result = null;
            char[] itoh16 = { '0', '1', '2', '3', '4', '5', '6', '7',
                                '8', '9', 'a', 'b', 'c', 'd', 'e', 'f' };
            try
            {
                using (MD5 md5 = MD5.Create())
                {
                    byte[] hashValue = md5.ComputeHash(input);

                    //对结果的16字节加密数据，进行转换拼接
                    char[] byte16Buf = new char[16 * 2];
                    int index = 0;
                    for (var i = 0; i < 16; i++)
                    {
                        byte tmp = hashValue[i];
                        byte16Buf[index++] = itoh16[(tmp >> 4) & 0xf];
                        byte16Buf[index++] = itoh16[tmp & 0xf];
                    }
                    result = new string(byte16Buf);
                }
                return result;
            }
            catch(Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// GetDicItem returns a task whose Result blocks until the lookup finishes. A null task
        /// yields null, while any exception is logged and yields an empty string.
        /// </summary>
        public string GetDicItem(string dicName, string disValue)
        {
            try
            {
                var _dicItemService = _container.Resolve<Business.Interface.UserCase.Interface.IDictionaryItemService>();

                var item = _dicItemService.GetDicItem(dicName, disValue);
                return item?.Result;
            }
            catch (Exception ex)
            {
                _log.Error($"ScriptUtility GetDicItem Error:{ex.Message}", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Runs a query and returns its first row serialized as JSON, or the text "null" when there
        /// are no rows.
        /// </summary>
        public object QueryScale(string sql, string connectString, string dbType)
        {
            try
            {
                // Rejects empty SQL and any SQL that contains drop, delete or truncate as a whole
                // word in any letter case. The ArgumentException is returned as the result value
                // rather than thrown.
                if (string.IsNullOrEmpty(sql) || System.Text.RegularExpressions.Regex.IsMatch(sql, @"\b(drop|delete|truncate)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    return new ArgumentException("Query method: sql is invalid");
                }

                if (string.IsNullOrEmpty(connectString))
                {
                    return new ArgumentException("Query method: connectString is invalid");
                }

                // The database type is lower-cased before CreateConnection matches it. A null type
                // reaches the default branch, and its exception is rethrown by the catch below.
                using (var connection = CreateConnection(connectString, dbType?.ToLower()))
                {
                    connection.Open();

                    // Dapper maps the first row to a dynamic object, or gives null when the query
                    // returns no rows.
                    var results = connection.QueryFirstOrDefault<dynamic>(sql);

                    return JsonConvert.SerializeObject(results);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #region 很坑的令牌
        /// <summary>
        /// 确认上传令牌
        /// </summary>
        /// <param name="urlHead">api接口地址</param>
        /// <param name="pid">分配的段号</param>
        /// <param name="aesKey">分配的密钥</param>
        /// <param name="ifId">1301010104</param>
        /// <returns></returns>
        public string CheckToken(string urlHead, string pid, string aesKey, string ifId)
        {
            // 缓存上传的token
            Dictionary<string, string> m_uploadTokenMap = new Dictionary<string, string>();

            // 缓存每种上传的token通过的时间
            Dictionary<string, long> m_uploadTokenTime = new Dictionary<string, long>();

            // Obtains an upload token: it requests a new token when the elapsed time is over
            // 259200000 ms (72 hours), refreshes when it is over 252000000 ms (70 hours), and
            // otherwise returns the stored token.
            HttpClient client = new HttpClient
            {
                BaseAddress = new Uri(urlHead)
            };

            var reurl = "/ts-ifcent/api/ifcall/token/";
            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic["pid"] = pid;
            dic["interfaceId"] = ifId;
            // The cache key concatenates the base address, pid and interface id, so each
            // combination keeps its own token and its own time.
            string key = urlHead + pid + ifId;

            String token = null;
            String action = null;
            // The default of 360000000 ms is above the 72-hour bound, so a key with no recorded
            // time always takes the request branch.
            long timepass = 360000000;
            if (m_uploadTokenTime.ContainsKey(key))
            {
                timepass = m_uploadTokenTime[key];
                timepass = GetNow() - timepass;

            }
            if (timepass > 259200000) // 3 天 72h
            {
                var now = GetNow();

                action = "request";
                // 生成随机串
                var randomBytes = new byte[4];
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(randomBytes);
                }
                // Maps the random 32-bit value into the range 100000–999999, so it is always six
                // digits. For example, 1234567 % 900000 = 334567, plus 100000 gives 434567.
                var random = "" + (BitConverter.ToUInt32(randomBytes, 0) % 900000 + 100000);
                dic["random"] = random;
                // 生成密文
                dic["secret"] = EncryptAES(pid + "|" + GetNow() + "|" + random, aesKey);
            }
            else if (timepass > 252000000)
            {
                action = "refresh";
                token = m_uploadTokenMap[key];
                dic["token"] = token;
                // A refresh sends the current token, and its secret embeds that token in place of
                // the random digits.
                dic["secret"] = EncryptAES(pid + "|" + GetNow() + "|" + token, aesKey);

            }
            else
            {
                // Reached only when a token was obtained less than 70 hours ago; the stored token
                // is returned with no HTTP call.
                return m_uploadTokenMap[key];
            }
            reurl = reurl + action;

            // Posts the fields as a form to the path ending in "request" or "refresh", blocking
            // until the reply arrives. A non-success status throws.
            HttpResponseMessage response = client.PostAsync(reurl, new FormUrlEncodedContent(dic)).Result;
            response.EnsureSuccessStatusCode();
            String responseBody = response.Content.ReadAsStringAsync().Result;

            // Scans the raw text instead of parsing JSON. With {"success":true,"object":"abc"},
            // the 10-character marker "object":" is skipped, and the text up to the next quote
            // gives the token "abc".
            if (responseBody.IndexOf("\"success\":true") != -1)
            {
                var i = responseBody.IndexOf("\"object\":\"");
                if (i != -1)
                {
                    responseBody = responseBody.Substring(i + 10);
                    i = responseBody.IndexOf("\"");
                    token = responseBody.Substring(0, i);
                    // Records the token and the moment it was obtained, which the elapsed-time
                    // checks above compare against on a later lookup with the same key.
                    m_uploadTokenMap[key] = token;
                    m_uploadTokenTime[key] = GetNow();
                    return token;
                }
                else
                {
                    throw new Exception("获取令牌失败，结果不规范");
                }
            }
            else
            {
                throw new Exception("获取令牌失败");
            }

        }

        /// <summary>
        /// 通过令牌上传
        /// </summary>
        /// <param name="urlHead">api接口地址</param>
        /// <param name="pid">分配的段号</param>
        /// <param name="ifId">1301010104</param>
        /// <param name="parms">图片地址集合，item格式为{"confid": "自定义配置id","img": "图片base64"},且图片地址集合需要BASE64编码包括单引号双引号</param>
        /// <returns></returns>
        public string PostParameterUseToken(string urlHead, string ifId, string pid, string secret, string parms)
        {
            // Gets a token through CheckToken, using secret as the AES key, then URL-encodes parms
            // and posts it through GetImageXY. Any failure is printed to the console and its
            // message returned as the result.
            try
            {
                //确定令牌
                var tokenUrl = urlHead;

                var token = this.CheckToken(tokenUrl, pid, secret, ifId);

                //EncodeJson

                var postJson = HttpUtility.UrlEncode(parms);

                return this.GetImageXY(urlHead, ifId, token, postJson);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return ex.Message;
            }

        }

        /// <summary>
        /// Matches lower-case names only, which is why QueryScale lower-cases the type first. The
        /// connection is returned unopened, and the caller opens and disposes it.
        /// </summary>
        private IDbConnection CreateConnection(string connectString, string DBType)
        {
            IDbConnection connection;
            switch (DBType)
            {
                case "sqlserver":
                    connection = new SqlConnection(connectString);
                    break;
                case "sqlite":
                    connection = new SQLiteConnection(connectString);
                    break;
                case "mysql":
                    connection = new MySqlConnection(connectString);
                    break;
                case "oracle":
                    connection = new OracleConnection(connectString);
                    break;
                default:
                    throw new ArgumentException("Unsupported database type: " + DBType);
            }
            return connection;
        }

        /// <summary>
        /// Blocks the calling thread for the given number of milliseconds.
        /// </summary>
        public void Delay(int time)
        {
            Task.Delay(time).Wait();
        }

        /// <summary>
        /// 根据检查UID获取PPE UID
        /// </summary>
        /// <param name="exam">exam</param>
        /// <returns>PPE UID</returns>
        public string GetPPEUID(Exam exam)//PPE UID的获取方法
        {
            // A null exam gives an empty string. A missing service or a null task gives null.
            // Otherwise the method blocks on the PPE lookup and returns its key as text.
            if (exam != null)
            {
                var dataList = _container.Resolve<Business.Service.UserCase.Interface.IPPEExamService>()?.GetPPEExamByExamUidAsync(exam?.ExamUID);
                if (dataList == null)
                    return null;
                return dataList.Result?.PpekeyUId.ToString();
            }
            return "";
        }
        public string GetIndicationDisplayValue(string indicationsCode)
        {
            // Empty or null codes return an empty string without calling the dictionary service.
            if (!string.IsNullOrEmpty(indicationsCode))
            {
                var result = _container.Resolve<Business.Interface.UserCase.Interface.IDictionaryItemService>().CodeToIndicationNameConvert(indicationsCode);
                return result?.Result.ToString();
            }
            return string.Empty;
        }
        /// <summary>
        /// Requests GPR and APRI score data from the raw lab values. A null service result is
        /// turned into a failure pair with a message pointing to the service log.
        /// </summary>
        public async Task<KeyValue<bool, string>> SaveScoreData(string patientId, string worklistUid, string AST, string ALT, string TBIL, string ALB, string PLT)
        {
            KeyValue<bool, string> _result;

            var saveModel = new ScoreCaculatorReq
            {
                ScoreTypeList = new List<ScoreIllustrateEnum>
                {
                    ScoreIllustrateEnum.GPR,
                    ScoreIllustrateEnum.APRI
                },
                ALB = ConvertExtensions.ToDouble(ALB),
                ALT = ConvertExtensions.ToDouble(ALT),
                AST = ConvertExtensions.ToDouble(AST),
                TBIL = ConvertExtensions.ToDouble(TBIL),
                PLT = ConvertExtensions.ToDouble(PLT),
                PatientID = patientId.ToInt(),
                WorklistUID = worklistUid
            };
            var result = await _patientScoreService.CreatScoreMedicalIndexValueData(saveModel);
            if (result != null)
            {
                // The service result carries the success flag and message in its Key member, and
                // that pair is returned as is.
                _result = result.Key;
            }
            else
            {
                _result = new KeyValue<bool, string>() { Key = false, Value = "生成时产生错误，详情见服务日志" };
            }

            return _result;
        }
        /// <summary>
        /// The key and data are both encoded as UTF-8. The 32-byte HMAC is returned as 64 uppercase
        /// hex characters.
        /// </summary>
        public string ComputeHmacSha256(string data, string key)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
                return BitConverter.ToString(hash).Replace("-", "").ToUpper();
            }
        }
         
        /// <summary>
        /// Runs the lookup on the thread pool and blocks on it. It loads the worklist and its
        /// patient's exams, takes the exam with the latest Date, and asks the score service for the
        /// newest GPR and APRI values. It returns null when the worklist, its patient id or the
        /// exam list is missing.
        /// </summary>
        public object CreateScoreTask(object worklistUID, object AST, object ALT, object PLT, object TBIL, object ALB, bool DM = false)
        {
            var worklistUIDData = worklistUID.ToString();//由于参数为 dynamic 传递会引起crash
            var result = Task.Run(async () =>
            {
                var wl = await _worklistService.GetById(worklistUIDData);
                if (wl != null && wl.PatientId != null)
                {
                    var patient = wl.Patient;
                    var exams = await _examService.GetByPatient(wl.PatientId.ToInt());
                    if (exams != null)
                    {
                        var exam = exams.OrderByDescending(e => e.Date).FirstOrDefault();
                        var scoreRequest = new ScoreCaculatorReq()
                        {
                            ScoreTypeList = new List<ScoreIllustrateEnum>
                                {
                                    ScoreIllustrateEnum.GPR,
                                    ScoreIllustrateEnum.APRI
                                },
                            //generate by sample calculation
                            PatientID = wl.PatientId.ToInt(),
                            ExamUID = exam.ExamUID,
                            Gender = patient.Gender,
                            DateOfBirth = patient.DateOfBirth ?? exam.DateOfBirth,
                            DM = patient.DM == IsOrNotEnum.是 || DM,
                            AST = AST.ToDouble(),
                            ALT = ALT.ToDouble(),
                            PLT = PLT.ToDouble(),
                            TBIL = TBIL.ToDouble(),
                            ALB = ALB.ToDouble(),
                            WorklistUID = worklistUIDData
                        };
                        return await _patientScoreService.ScoreCaculatorNewest(scoreRequest);
                    }
                }
                return null;
            }).Result;
            return result;
        }

        /// <summary>
        /// Milliseconds from the fixed epoch below up to the local current time. Dividing ticks of
        /// 100 ns by 10000 gives milliseconds, and these values feed the token secrets and the
        /// token time checks.
        /// </summary>
        private long GetNow()
        {
            return (DateTime.Now.Ticks - new DateTime(1970, 01, 01, 08, 00, 00, 0).Ticks) / 10000;
        }


        /// <summary>
        /// AES 加密（128密钥、CBC方式、Zeros填充,不区分大小写）
        /// </summary>
        /// <param name="text"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public string EncryptAES(string text, string key)
        {

            // CBC with zero padding pads the UTF-8 text with zero bytes up to a multiple of 16. A
            // 20-byte text, for example, is encrypted as 32 bytes before Base64 encoding.
            RijndaelManaged rDel = new RijndaelManaged();
            rDel.Mode = CipherMode.CBC;
            rDel.Padding = PaddingMode.Zeros;
            rDel.KeySize = 128;
            rDel.BlockSize = 128;


            byte[] desKey = new byte[16];
            byte[] desIV = new byte[16];
            // Fills the key and IV from the key string; bytes that are not copied stay zero.
            DecodeKeyIv(key, desKey, desIV);

            rDel.Key = desKey;
            rDel.IV = desIV;
            ICryptoTransform cTransform = rDel.CreateEncryptor();
            byte[] buffer = UTF8Encoding.UTF8.GetBytes(text);
            return Convert.ToBase64String(cTransform.TransformFinalBlock(buffer, 0, buffer.Length));
        }


        /// <summary>
        /// 拆分密钥和iv
        /// </summary>
        private void DecodeKeyIv(String keyStr, byte[] key, byte[] iv)
        {
            // With 32 or more UTF-8 bytes, bytes 0–15 form the key and bytes 16–31 form the IV,
            // and anything beyond is ignored. With 20 bytes, the key takes bytes 0–15 and the IV
            // takes bytes 16–19 in its first four slots. Under 16 bytes, only the start of the key
            // is filled.
            var strBytes = Encoding.UTF8.GetBytes(keyStr);
            if (strBytes.Length >= 16)
            {
                Array.Copy(strBytes, key, 16);
                if (strBytes.Length >= 32)
                {
                    Array.Copy(strBytes, 16, iv, 0, 16);
                }
                else
                {
                    Array.Copy(strBytes, 16, iv, 0, strBytes.Length - 16);
                }
            }
            else
            {
                Array.Copy(strBytes, key, strBytes.Length);
            }

        }

        /// <summary>
        /// 通过令牌传参数上传
        /// </summary>
        /// <param name="id">接口ID</param>
        /// <param name="token">令牌</param>
        /// <param name="imgbyte">图片地址集合，item格式为{"confid": "自定义配置id","img": "图片base64"},且图片地址集合需要BASE64编码包括单引号双引号</param>
        public string GetImageXY(string urlHead, string ifId, string token, string imgbyte)
        {
            string responseBody = string.Empty;
            try
            {
                // The token is placed in the URL path after the interface id rather than in the
                // body.
                string reurl = urlHead + "/ts-ifcent/api/ifcall/";
                reurl = reurl + ifId + "/" + token;
                using (HttpClient client = new HttpClient())
                {
                    // The value is put into the form body as is; PostParameterUseToken has already
                    // URL-encoded it. The response body is returned whatever the HTTP status.
                    var content = new StringContent("poststring="+imgbyte, Encoding.UTF8, "application/x-www-form-urlencoded");
                    HttpResponseMessage response = client.PostAsync(reurl, content).Result;
                    responseBody = response.Content.ReadAsStringAsync().Result;
                }

            }
            catch (Exception ex)
            {
                // Any network or encoding failure is reported as the literal text "error", not as
                // an exception.
                responseBody = "error";
            }

            return responseBody;
        }
        /// <summary>
        /// Returns 32 lowercase hex characters, using "x2" per byte.
        /// </summary>
        private string GetMD5(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hashBytes)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
        /// <summary>
        /// Appends the key to the input and hashes the joined text with plain SHA-256, not HMAC.
        /// The result is 64 lowercase hex characters.
        /// </summary>
        private string GetSHA256(string input, string key)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                string salted = input + key;
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(salted));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hashBytes)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Assigned once in the constructor and used by GetInstitutionByDeviceSN.
        /// </summary>
        private readonly IInstitutionService _institutionService;

        /// <summary>
        /// Returns null when the service is missing, when the lookup yields null, or after a logged
        /// failure. Otherwise it returns the serial numbers found as an array.
        /// </summary>
        public string[] GetDevicesByPropertyValue(string property, string value)
        {
            try
            {
                if (_devicePropertyService == null)
                    return null;

                var sns = _devicePropertyService.GetDevicesByValue(property, value).Result;
                if (sns == null)
                    return null;

                return sns.ToArray();
            }
            catch (Exception e)
            {
                _log.Error(e);
            }

            return null;
        }

        public string[] GetDevicesByExternalId(string externalid)
        {
            // Looks up devices whose ExternalId property equals the given value.
            return GetDevicesByPropertyValue("ExternalId", externalid);
        }

        public string[] GetDevicesByInstitutionId(string institutionid)
        {
            // Looks up devices bound to an institution through their BindInstitutionID property.
            return GetDevicesByPropertyValue("BindInstitutionID", institutionid);
        }
        /// <summary>
        /// Reads the device's BindInstitutionID property and then queries the institution with that
        /// value, blocking on both calls. An empty serial, a missing property or a failure yields
        /// null.
        /// </summary>
        public Institution GetInstitutionByDeviceSN(string sn)
        {
            try
            {
                if (string.IsNullOrEmpty(sn))
                    return null;

                // 获取设备属性
                var property = _devicePropertyService.GetByDeviceAndProperty(sn, "BindInstitutionID").Result;
                if (property == null)
                    return null;

                // 查询机构
                return _institutionService.QueryByInstitutionIdAsync(property.Value, null).Result;
            }
            catch (Exception ex)
            {
                // Failures are rethrown only while a debugger is attached; otherwise they are
                // swallowed and null is returned.
                if(Debugger.IsAttached)
                    throw;
            }
            return null;
        }


        #endregion

    }
}

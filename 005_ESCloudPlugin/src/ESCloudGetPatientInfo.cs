/*
 * Handles the host's patient-search-by-ID event by fetching a patient from a remote ES Cloud
 * endpoint and mirroring it into the local patient store. OnExecute reads the enable flag and base
 * URL from configuration and requests base URL plus "/" plus ESCloudID. It copies the response's
 * ReferenceCode into ESCloudID, may split a combined name with ParseName, then updates the local
 * patient with that ESCloudID or creates a new one. Results reach the callback as an error string,
 * the response error, null or the stored patient; when the plugin is disabled nothing is reported.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Plugin;

namespace ESCloudPlugin
{
    /// <summary>
    /// 这个类是ESCloud 插件的容器.
    /// 继承IPlugin 和 IPluginMetaDataProvider　并实现接口.
    /// </summary>
    public class ESCloudGetPatientInfo : IPlugin, IPluginMetaDataProvider
    {
        /// <summary>
        /// A new metadata object is built on every read, and its event type ties OnExecute to
        /// patient search requests.
        /// </summary>
        public static PluginMetaData Meta
        {
            get
            {
                var meta = new PluginMetaData()
                {
                    // 插件ID ＝ "ESCloudGetPatientInfo"，配置文件中需要根据此ID找到本插件
                    ID = "ESCloudGetPatientInfo",

                    // 插件描述
                    Description = "Get Patient Info from ES Cloud",

                    // 是否启用本插件, 改成false，即便配置文件中配置了本插件也不会被执行
                    Enabled = true,

                    // 插件在FibroView中有相应的事件被触发时 才执行OnExecute方法。触发策略。
                    EventType = PluginEventType.PatientSearchRequest//触发策略是：根据患者ID查询患者。
                };
                return meta;
            }
        }

        /// <summary>
        /// metadata
        /// </summary>
        /// <returns></returns>
        public PluginMetaData Get()
        {
            return Meta;
        }

        /// <summary>
        /// 实际处理逻辑，当元数据中指定的事件产生时，触发本方法
        /// </summary>
        /// <param name="context">FibroView 调用此次上下文 </param>
        /// <param name="callback">回调方法，用于返回结果给FibroView</param>
        /// <returns></returns>
        public async Task OnExecute(PluginContext context, Action<object> callback)
        {
            //1.IServiceContainer　ＩＯＣ容器 及一些内置依赖可以从容器里获取
            IServiceContainer scope = context.Container;

            //2.判断此插件是否启用,FibroView通过此Configuration传入。
            var esCloudEnabled = context.Configuration.GetValue<bool>("Plugin.ESCloud.Enabled");
            var urlPatientInfo = context.Configuration.GetStringValue("Plugin.ESCloud.UrlPatientInfo");
            // The flag and URL are logged before the enable check, so even a disabled plugin
            // leaves this entry in the log.
            context.Log.Info($"ESCloudGetPatientInfo, Enabled = {esCloudEnabled},Url ={urlPatientInfo}");
            // When disabled, OnExecute returns without invoking the callback at all.
            if (esCloudEnabled)
            {
                context.Log.Info("Start execute ESCloudGetPatientInfo");
                //3.FibroView 调用时通过此参数传入
                if (string.IsNullOrEmpty(urlPatientInfo))
                {
                    callback?.Invoke("parameter error, Plugin.ESCloud.UrlPatientInfo need to be configurated!");
                }
                else
                {
                    // The ID is appended verbatim as the last path segment, e.g. a base URL ending
                    // in /patients with ID 42 requests .../patients/42.
                    if (context.Parameters.TryGetValue("ESCloudID", out var id))
                    {
                        //5.获取这里例子的参数..........通过httpclient调用外部API
                        var respRoot = await (context.WebClient.Get<RPatient>($"{urlPatientInfo}/{id}", null));
                        Patient patient = null;
                        // A request or service error is passed straight to the callback and the
                        // local store is left untouched.
                        if (respRoot.HasError)
                        {
                            callback?.Invoke(respRoot.Error);
                        }
                        else
                        {
                            if (respRoot.Value != null)
                            {
                                patient = respRoot.Value;

                                //不好解释：ESCloud的patientId 零时对应本地fibroView 的　ReferenceCode
                                patient.ESCloudID = respRoot.Value.ReferenceCode;

                                //患者此时没有code,用ESCloudId同样填入
                                patient.Code = patient.ID.ToString();

                                //6.获取IOC容器里的服务
                                var patientService = scope.Resolve<IPatientClientService>();

                                //根据ESCloudId 查询本地库中是否存在已存在患者，存在则取得ID，不存在则忽略
                                var localPatient = (await patientService.Query(patientInList => patientInList.ESCloudID == patient.ESCloudID, false)).FirstOrDefault();

                                // A missing Language setting falls back to zh-CHS, which makes
                                // ParseName split a single word after its first character.
                                var language = context.Configuration.GetStringValue("Language") ?? "zh-CHS";
                                // Only a name packed entirely into FirstName, at least two
                                // characters long with no LastName, is re-split; e.g. with
                                // language en, FirstName "Alice" becomes LastName "Alice" and
                                // FirstName null.
                                if (!string.IsNullOrEmpty(patient.FirstName) && patient.FirstName.Length > 1 && string.IsNullOrEmpty(patient.LastName))
                                {
                                    if (ParseName(patient.FirstName, language, out var firstName, out var lastName))
                                    {
                                        patient.FirstName = firstName;
                                        patient.LastName = lastName;
                                    }
                                }

                                //7.创建或更新患者，调用FibroView服务层API
                                if (localPatient != null)
                                {
                                    //update 
                                    patient.ID = localPatient.ID;
                                    // Update gets the patient paired with the current session ID;
                                    // its result is not used, so the callback receives this object
                                    // carrying the local ID.
                                    await patientService.Update(Tuple.Create(patient, UserInfo.SessionID));
                                }
                                else
                                {
                                    //create  创建后，会返回带有新ID的患者对象
                                    patient = await patientService.Create(patient);
                                }

                                //9.将结果通过回调返回。
                                callback?.Invoke(patient);
                            }
                            else
                            {
                                // A successful response without a body yields a null result, which
                                // keeps "not found" apart from errors, since those arrive as
                                // strings or the response error.
                                callback?.Invoke(null);
                                context.Log.Info($"ESCloudGetPatientInfo, patient [{id}] not found. url={urlPatientInfo}/{id}");
                            }
                        }
                    }
                    else
                    {
                        callback?.Invoke("parameter error, ESCloudID is required!");
                    }
                }
            }
        }

        /// <summary>
        /// Splits a full name on spaces into surname and given name, returning false only for null
        /// or empty input. With two or more words the first is the surname and the second the given
        /// name, and later words are dropped: "A B C" gives lastName A, firstName B. With one word
        /// under zh-CHS, a word of two or more characters splits after its first character: "ABC"
        /// gives lastName A, firstName BC. Otherwise the whole word becomes lastName and firstName
        /// stays null.
        /// </summary>
        private bool ParseName(string name, string language, out string firstName, out string lastName)
        {
            firstName = null;
            lastName = null;

            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // Only spaces are trimmed, so other whitespace stays part of the words.
            var names = name.Trim(' ').Split(' ');
            switch (names.Length)
            {
                case 2:
                    lastName = names[0];
                    firstName = names[1];
                    break;
                case 1:
                    if (language == "zh-CHS" && names[0].Length > 1)
                    {
                        name = names[0];
                        lastName = name.Substring(0, 1);
                        firstName = name.Substring(1);
                    }
                    else
                    {
                        lastName = names[0];
                    }

                    break;
                case 0:
                    return false;
                default:
                    lastName = names[0];
                    firstName = names[1];
                    break;
            }

            return true;
        }

        /// <summary>
        /// Response shape of the remote API: a Patient plus the ReferenceCode that OnExecute copies
        /// into ESCloudID.
        /// </summary>
        private class RPatient : Patient
        {
            /// <summary>
            /// 推荐码
            /// </summary>
            public string ReferenceCode { get; set; }
        }
    }
}

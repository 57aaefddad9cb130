/*
 * Converts between parameter dictionaries and one HL7-style XML message type in both directions.
 * Build renders outgoing message text from a Razor template on disk, and BuildHeaders turns the
 * nested MESSAGEDATA dictionary into headers through MessageHeaderBuilder and a header template
 * file. Parse reads an incoming POOR_IN200901UV document into an ExpandoObject whose members are
 * named after the message fields, including one list entry per order. The three methods share no
 * state, so they can be called in any order; only the constant Id links Build to the Razor
 * engine's cache.
 */
using System;
using System.Collections.Generic;
using Telvevan.FsConnect.OpenAPI.Connectivity;
using System.IO;
using Newtonsoft.Json;
using RazorEngine;
using RazorEngine.Templating;

namespace Telvevan.External.BradaLix
{
    public class BS005MessageHandler : IMessageHandler
    {
        /// <summary>
        /// Besides identifying the handler, this value is passed to RunCompile as the template
        /// cache key in Build.
        /// </summary>
        public string Id => "2480FCA2-541A-484F-A7DA-444385BC23B2";

        public string DisplayName => "BS005 医嘱撤销";


        /// <summary>
        /// Each call reads the template file from disk, so a missing or unreadable template file
        /// surfaces as an IO exception from this method.
        /// </summary>
        public string Build(IDictionary<string, object> dic)
        {
            var viewText = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "External/Templates/BS005_Template.cshtml"));
            // Serializing and then deserializing without a target type turns the dictionary into a
            // Json.NET JObject, so nested dictionaries become JSON tokens that the template reads
            // by member name.
            var model = JsonConvert.DeserializeObject(JsonConvert.SerializeObject(dic));
            // The model's runtime type, a JObject for a dictionary input, is passed as the model
            // type, and Id serves as the cache key for the compiled template.
            return Engine.Razor.RunCompile(viewText, Id, model.GetType(), model);
        }

        public IDictionary<string, string> BuildHeaders(IDictionary<string, object> dic)
        {
            // The indexer runs before the type test, so an absent key fails inside the dictionary
            // lookup rather than here. The explicit exception covers a key whose value is null or
            // is not a string-to-object dictionary.
            if (!(dic["MESSAGEDATA"] is IDictionary<string, object> messageData)) { throw new Exception($"MESSAGEDATA not exists or is null in parameter dictionary"); }

            // The header template path is resolved against the application base directory, just
            // like the body template in Build.
            var templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "External/Headers/BS005_Headers.header");
            return MessageHeaderBuilder.Build(messageData, templatePath);
        }

        /// <summary>
        /// Fields are added only when their parent element is found, so a consumer must tolerate
        /// absent members rather than expect empty ones.
        /// </summary>
        public IDictionary<string, object> Parse(string raw)
        {
            // XDocument.Parse throws on malformed XML, and nothing here catches it.
            var xdoc = System.Xml.Linq.XDocument.Parse(raw);

            //XML 报文主体
            var POOR_IN200901UV = xdoc.FindChild("POOR_IN200901UV");

            // ExpandoObject lets fields be attached by name at run time and later read back
            // through IDictionary<string, object> for the ExternalId step.
            dynamic expObject = new System.Dynamic.ExpandoObject();

            // 　获取报文标识
            expObject.消息ID = POOR_IN200901UV.FindAttribute("id", "extension");

            // 　获取消息创建时间
            expObject.消息创建时间 = POOR_IN200901UV.FindAttribute("creationTime", "value");

            // 　获取交互ID
            expObject.交互ID = POOR_IN200901UV.FindAttribute("interactionId", "extension");

            // 　获取消息用途
            expObject.消息用途 = POOR_IN200901UV.FindAttribute("processingCode", "code");

            // 　获取消息处理模式
            expObject.消息处理模式 = POOR_IN200901UV.FindAttribute("processingModeCode", "code");

            // 　获取请求应答信号
            expObject.消息应答 = POOR_IN200901UV.FindAttribute("acceptAckCode", "code");

            // 　获取接收者ID
            expObject.接受者ID = POOR_IN200901UV.FindAttribute("receiver/device/id/item[root=1.2.156.112658.1.1.19]", "extension");

            // 获取发送者ID
            expObject.发送者ID = POOR_IN200901UV.FindAttribute("sender/device/id/item[root=1.2.156.112658.1.1.19]", "extension");

            // 　获取触发事件
            expObject.触发事件 = POOR_IN200901UV.FindAttribute("controlActProcess/code", "code");


            // 　获取控制行为元素
            var placerGroup = POOR_IN200901UV.FindChild("controlActProcess/subject/placerGroup");
            // When the placerGroup is absent, no patient, order or visit fields are set at all,
            // so the ExternalId below is built with empty parts.
            if (placerGroup != null)
            {
                // Without a patient element, 患者ID is never set, so the patient part of ExternalId
                // is empty while the order fields are still filled in.
                var patient = placerGroup.FindChild("subject/patient");
                if (patient != null)
                {
                    // 　获取域ID
                    expObject.域ID = patient.FindAttribute("id/item[root=1.2.156.112658.1.2.1.2]", "extension");

                    // 　获取患者ID
                    expObject.患者ID = patient.FindAttribute("id/item[root=1.2.156.112658.1.2.1.3]", "extension");

                    // 　获取病人科室编码
                    expObject.病人科室编码 = patient.FindAttribute("providerOrganization/id/item", "extension");
                    // 　获取病人科室名称
                    expObject.病人科室名称 = patient.FindAttribute("providerOrganization/name/item/part", "value");
                    // 　获取医疗机构代码
                    expObject.医疗机构代码 = patient.FindAttribute("providerOrganization/asOrganizationPartOf/wholeOrganization/id/item", "extension");

                    // 　获取医疗机构名称
                    expObject.医疗机构名称 = patient.FindAttribute("providerOrganization/asOrganizationPartOf/wholeOrganization/name/item/part", "value");
                }

                // 获取医嘱列表
                expObject.医嘱 = new List<System.Dynamic.ExpandoObject>();

                // 　获取医嘱
                placerGroup.ChildForeach("component2", (component2, index) =>
                {
                    // Each entry is appended before it is indexed, so 医嘱[index] only reaches the
                    // new entry if ChildForeach passes indexes that start at 0 and rise by one for
                    // each component2 it visits.
                    expObject.医嘱.Add(new System.Dynamic.ExpandoObject());

                    // 　获取医嘱序号
                    expObject.医嘱[index].医嘱序号 = component2.FindAttribute("sequenceNumber", "value");
                    // 　获取医嘱号
                    expObject.医嘱[index].医嘱号 = component2.FindAttribute("substanceAdministrationRequest/id", "extension");

                    // 　获取医嘱类别编码
                    expObject.医嘱[index].医嘱类别编码 = component2.FindAttribute("substanceAdministrationRequest/code", "code");
                    // 　获取医嘱类别名称
                    expObject.医嘱[index].医嘱类别名称 = component2.FindAttribute("substanceAdministrationRequest/code/displayName", "value");

                    // 标本条码号 is set only when a specimen is present; otherwise the order entry has
                    // no such member at all.
                    var specimen = component2.FindChild("substanceAdministrationRequest/specimen/specimen");
                    if (specimen != null)
                    {
                        // 　获取标本条码号
                        expObject.医嘱[index].标本条码号 = specimen.FindAttribute("id", "extension");
                    }

                    // 　获取医嘱结束时间
                    expObject.医嘱[index].医嘱结束时间 = component2.FindAttribute("substanceAdministrationRequest/performer/time/low", "value");
                    // 　获取医嘱停止时间
                    expObject.医嘱[index].医嘱停止时间 = component2.FindAttribute("substanceAdministrationRequest/performer/time/any", "value");

                    // 　获取撤销人编码
                    expObject.医嘱[index].撤销人编码 = component2.FindAttribute("substanceAdministrationRequest/performer/assignedEntity/id/item", "extension");
                    // 　获取撤销人姓名
                    expObject.医嘱[index].撤销人姓名 = component2.FindAttribute("substanceAdministrationRequest/performer/assignedEntity/assignedPerson/name/item/part", "value");
                    // 　获取执行科室编码
                    expObject.医嘱[index].执行科室编码 = component2.FindAttribute("substanceAdministrationRequest/location/serviceDeliveryLocation/location/id/item", "extension");
                    // 　获取执行科室名称
                    expObject.医嘱[index].执行科室名称 = component2.FindAttribute("substanceAdministrationRequest/location/serviceDeliveryLocation/location/name/item/part", "value");
                    // 　获取医嘱撤消原因
                    expObject.医嘱[index].医嘱撤消原因 = component2.FindAttribute("substanceAdministrationRequest/reason[contextConductionInd=true]/observation/value", "value");

                    // 　获取互斥医嘱号
                    expObject.医嘱[index].互斥医嘱号 = component2.FindAttribute("substanceAdministrationRequest/reason[contextConductionInd=false]/observation/id/item", "extension");
                    // 　获取互斥医嘱类别编码
                    expObject.医嘱[index].互斥医嘱类别编码 = component2.FindAttribute("substanceAdministrationRequest/reason[contextConductionInd=false]/observation/code", "code");
                    // 　获取互斥医嘱类别名称
                    expObject.医嘱[index].互斥医嘱类别名称 = component2.FindAttribute("substanceAdministrationRequest/reason[contextConductionInd=false]/observation/code/displayName", "value");

                    // The null-conditional call skips the pertinentInformation scan when the
                    // request element is missing, leaving the coded members below unset.
                    var substanceAdministrationRequest = component2.FindChild("substanceAdministrationRequest");
                    substanceAdministrationRequest?.ChildForeach("pertinentInformation", (pertinentInformation, index3) =>
                    {
                        // All three values are read for every entry even though each case uses
                        // only one or two of them.
                        var code = pertinentInformation.FindAttribute("observation/code", "code");
                        var value = pertinentInformation.FindAttribute("observation/value", "value");
                        var displayName = pertinentInformation.FindAttribute("observation/value/displayName", "value");

                        // Codes not listed here are ignored. If the same code appears twice, the
                        // later entry overwrites the earlier one.
                        switch (code)
                        {
                            // 末次编码 receives the matched code itself, so whenever it is set it
                            // equals "0927"; only 末次名称 carries data from the message.
                            case "0927": // 末次
                                expObject.医嘱[index].末次编码 = code;
                                expObject.医嘱[index].末次名称 = displayName;
                                break;
                            case "0101": // 先诊疗后付费类型
                                expObject.医嘱[index].先诊疗后付费类型 = displayName;
                                break;
                            case "0102": // 收费状态标识
                                expObject.医嘱[index].收费状态标识 = value;
                                break;
                            case "0201": // HIS执行状态
                                expObject.医嘱[index].HIS执行状态 = value;
                                break;
                            case "0202": // 业务操作时间
                                expObject.医嘱[index].业务操作时间 = value;
                                break;
                        }
                    });
                });

                // 获取各个属性编码
                // 　 就诊次数
                expObject.就诊次数 = placerGroup.FindAttribute("componentOf1/encounter/id/item[root=1.2.156.112658.1.2.1.7]", "extension");
                // 　就诊流水号
                expObject.就诊流水号 = placerGroup.FindAttribute("componentOf1/encounter/id/item[root=1.2.156.112658.1.2.1.6]", "extension");
                // 　就诊类别编码
                expObject.就诊类别编码 = placerGroup.FindAttribute("componentOf1/encounter/code", "code");
                // 　就诊类别名称    
                expObject.就诊类别名称 = placerGroup.FindAttribute("componentOf1/encounter/code/displayName", "value");
            }


            #region ExternalId
            // PatientId和OrderId确定一条医嘱，用ExternalId标识
            IDictionary<string, object> fields = expObject;
            // TryGetValue leaves patientId null when the member was never set, and interpolation
            // renders null as an empty string.
            fields.TryGetValue("患者ID", out object patientId);
            object orderId = null;
            // Only the first order's 医嘱号 is used. A message with several component2 entries
            // therefore gets an ExternalId built from its first order alone.
            if (fields.TryGetValue("医嘱", out object orders) && orders is List<System.Dynamic.ExpandoObject> orderList && orderList.Count > 0)
            {
                ((IDictionary<string, object>)orderList[0]).TryGetValue("医嘱号", out orderId);
            }
            // For example, patient "P1" whose first order number is "A9" gives "P1-A9", and a
            // message without any order gives "P1-".
            expObject.ExternalId = $"{patientId}-{orderId}";
            #endregion


            // The dynamic value converts to IDictionary<string, object> at run time because
            // ExpandoObject implements that interface.
            return expObject;
        }
    }
}

/*
 * Builds and reads one kind of XML message. Build renders a Razor template from the caller's
 * dictionary, and BuildHeaders turns the dictionary's MESSAGEDATA entry into headers using a
 * header template file. Parse goes the other way: it walks a received XML document and copies
 * attribute values into a dynamic object, adding an ExternalId made from two of them. The three
 * methods share no state; both template files are found relative to the application's base
 * directory.
 */
using Telvevan.FsConnect.OpenAPI.Connectivity;
using Newtonsoft.Json;
using RazorEngine;
using RazorEngine.Templating;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Telvevan.External.BradaLix
{
    public class BS003MessageHandler : IMessageHandler
    {
        /// <summary>
        /// Constant identifier for this handler; Build also passes it to RunCompile as the
        /// template's cache key.
        /// </summary>
        public string Id
        {
            get { return "8ACB48EA-24A4-4437-AA91-EC3096EE5AAD"; }
        }
        public string DisplayName
        {
            get { return "BS003 预约"; }
        }
        public string Build(IDictionary<string, dynamic> dic)
        {
            // The template is read from disk on every call, so a missing file throws here before
            // any rendering starts.
            var template = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "External/Templates/BS003_Template.cshtml"));
            // Serializing and then deserializing without a target type turns the dynamic values
            // into a Json.NET token tree, so the template gets plain JSON data and not the
            // caller's original objects.
            var model = JsonConvert.DeserializeObject(JsonConvert.SerializeObject(dic));
            // The model's runtime type is passed along, so the compiled template is bound to the
            // Json.NET token type.
            return Engine.Razor.RunCompile(template, Id, model.GetType(), model, null);
        }

        public IDictionary<string, string> BuildHeaders(IDictionary<string, dynamic> dic)
        {
            // The as cast gives null both for a null value and for a value that is not an
            // IDictionary<string, dynamic>, so both cases reach the exception below.
            var paramDic = dic["MESSAGEDATA"] as IDictionary<string, dynamic>;
            if (paramDic == null)
            {
                throw new Exception("MESSAGEDATA not exists or is null in parameter dictionary");
            }
            var headerTemplatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "External/Headers/BS003_Headers.header");
            return MessageHeaderBuilder.Build(paramDic, headerTemplatePath);
        }

        public IDictionary<string, dynamic> Parse(string raw)
        {
            // XDocument.Parse throws on malformed XML, so bad input never yields a partial result.
            var doc = XDocument.Parse(raw);
            var element = doc.FindChild("PRSC_IN010101UV01");
            dynamic result = new System.Dynamic.ExpandoObject();

            result.消息ID = element.FindAttribute("id", "extension");
            result.消息创建时间 = element.FindAttribute("creationTime", "value");
            result.交互ID = element.FindAttribute("interactionId", "extension");
            result.消息用途 = element.FindAttribute("processingCode", "code");
            result.消息处理模式 = element.FindAttribute("processingModeCode", "code");
            result.消息应答 = element.FindAttribute("acceptAckCode", "code");
            // Receiver and sender ids are chosen by the bracketed root value, so only an id item
            // with that exact root is read.
            result.接受者ID = element.FindAttribute("receiver/device/id/item[root=1.2.156.112658.1.1.19]", "extension");
            result.发送者ID = element.FindAttribute("sender/device/id/item[root=1.2.156.112658.1.1.19]", "extension");
            result.消息交互类型 = element.FindAttribute("controlActProcess/code", "code");
            // Every field in this block is read relative to the appointment element, so paths here
            // start below controlActProcess/subject.
            var executionElement = element.FindChild("controlActProcess/subject/actAppointment");
            if (executionElement != null)
            {
                result.预约单流水号 = executionElement.FindAttribute("id", "extension");
                result.就诊类别 = executionElement.FindAttribute("code/displayName", "value");
                result.预约检查开始时间 = executionElement.FindAttribute("effectiveTime/low", "value");
                result.预约检查结束时间 = executionElement.FindAttribute("effectiveTime/high", "value");
                result.预约检查时间 = executionElement.FindAttribute("effectiveTime/any", "value");
                var patientElement = executionElement.FindChild("subject/patient");
                if (patientElement != null)
                {
                    // These six ids share the id/item path and differ only in the bracketed root
                    // value, so each field depends on its exact root string.
                    result.域ID = patientElement.FindAttribute("id/item[root=1.2.156.112658.1.2.1.2]", "extension");
                    result.患者ID = patientElement.FindAttribute("id/item[root=1.2.156.112658.1.2.1.3]", "extension");
                    result.就诊号 = patientElement.FindAttribute("id/item[root=1.2.156.112658.1.2.1.12]", "extension");
                    result.就诊流水号 = patientElement.FindAttribute("id/item[root=1.2.156.112658.1.2.1.6]", "extension");
                    result.就诊次数 = patientElement.FindAttribute("id/item[root=1.2.156.112658.1.2.1.7]", "extension");
                    result.预约排序号 = patientElement.FindAttribute("id/item[root=1.2.156.112658.1.2.1.25]", "extension");
                    result.病人科室编码 = patientElement.FindAttribute("providerOrganization/id/item", "extension");
                    result.病人科室名称 = patientElement.FindAttribute("providerOrganization/name/item/part", "value");
                    result.医疗机构代码 = patientElement.FindAttribute("providerOrganization/asOrganizationPartOf/wholeOrganization/id/item", "extension");
                    result.医疗机构名称 = patientElement.FindAttribute("providerOrganization/asOrganizationPartOf/wholeOrganization/name/item/part", "value");
                }
                result.预约设备编码 = executionElement.FindAttribute("reusableDevice/manufacturedDevice/manufacturedDevice/id", "extension");
                result.预约设备名称 = executionElement.FindAttribute("reusableDevice/manufacturedDevice/manufacturedDevice/name/item/part", "value");
                result.预约员编码 = executionElement.FindAttribute("performer/assignedPerson/id/item", "extension");
                result.预约员姓名 = executionElement.FindAttribute("performer/assignedPerson/assignedPerson/name/item/part", "value");
                // Two location elements are told apart by typeCode: LOC supplies the first code
                // and name pair, RML the second.
                result.执行科室编码 = executionElement.FindAttribute("location[typeCode=LOC]/serviceDeliveryLocation/id/item", "extension");
                result.执行科室名称 = executionElement.FindAttribute("location[typeCode=LOC]/serviceDeliveryLocation/addr/item/part", "value");
                result.检查房号 = executionElement.FindAttribute("location[typeCode=RML]/serviceDeliveryLocation/id/item", "extension");
                result.房间号 = executionElement.FindAttribute("location[typeCode=RML]/serviceDeliveryLocation/addr/item/part", "value");
                // The two referencedOrder ids also differ only by root; the second one feeds
                // ExternalId below.
                result.检查申请单编号 = executionElement.FindAttribute("referencedOrder/actOrder/id[root=1.2.156.112658.1.2.1.21]", "extension");
                result.医嘱号 = executionElement.FindAttribute("referencedOrder/actOrder/id[root=1.2.156.112658.1.2.1.22]", "extension");
            }
            // Built after both optional blocks, so if the appointment or patient element is
            // missing and the fields were never set, they are looked up through the dictionary
            // view of the ExpandoObject and yield null.
            var fields = (IDictionary<string, object>)result;
            object patientId, orderId;
            fields.TryGetValue("患者ID", out patientId);
            fields.TryGetValue("医嘱号", out orderId);
            // string.Format writes null as empty text, so patient "P1" with order "O9" gives
            // "P1-O9", a missing order gives "P1-", and both missing gives "-".
            result.ExternalId = string.Format("{0}-{1}", patientId, orderId);

            return result;
        }
    }
}

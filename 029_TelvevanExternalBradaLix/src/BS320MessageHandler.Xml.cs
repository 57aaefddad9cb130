/*
 * Renders BS320 messages to XML from a Razor template and reads a ClinicalDocument back into named
 * fields. GenerateXML turns a field dictionary into a template model, while Parse collects
 * attributes and the patient name into an ExpandoObject returned as the dictionary.
 */
using Telvevan.FsConnect.OpenAPI.Connectivity;
using Newtonsoft.Json;
using RazorEngine;
using RazorEngine.Templating;
using System;
using System.Collections.Generic;
using System.IO;
using System.Dynamic;
using System.Xml.Linq;

namespace Telvevan.External.BradaLix
{
    public partial class BS320MessageHandler : IMessageHandler
    {
        private string GenerateXML(IDictionary<string, object> dic)
        {
            // The template is read from disk on every call, relative to the application base
            // directory; a missing file makes ReadAllText throw.
            var templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "External/Templates/BS320_Template.cshtml");
            string template = File.ReadAllText(templatePath);

            // Serializing, then deserializing without a target type, turns the dictionary into a
            // Json.NET JObject, which becomes the template's model.
            object model = JsonConvert.DeserializeObject(JsonConvert.SerializeObject(dic));

            // RunCompile caches the compiled template under this.Id, so later calls with the same
            // id reuse it.
            return Engine.Razor.RunCompile(template, this.Id, model.GetType(), model, null);
        }

        /// <summary>
        /// Reads a BS320 report document (ClinicalDocument) back: report number, effective date,
        /// patient ids and name, institution and the report address; ExternalId is the report number.
        /// </summary>
        public IDictionary<string, object> Parse(string raw)
        {
            var document = XDocument.Parse(raw).FindChild("ClinicalDocument");
            // ExpandoObject implements IDictionary<string, object>, so each property set below
            // becomes a dictionary entry.
            dynamic result = new ExpandoObject();
            result.报告号 = document.FindAttribute("id", "extension");
            result.文档生效日期 = document.FindAttribute("effectiveTime", "value");
            result.服务ID = document.FindAttribute("setId", "extension");
            result.域ID = document.FindAttribute("recordTarget/patientRole/id/item[root=1.2.156.112658.1.2.1.2]", "extension");
            result.患者ID = document.FindAttribute("recordTarget/patientRole/id/item[root=1.2.156.112658.1.2.1.3]", "extension");
            result.就诊号 = document.FindAttribute("recordTarget/patientRole/id/item[root=1.2.156.112658.1.2.1.12]", "extension");
            result.病人名称 = document.FindChild("recordTarget/patientRole/patient/name")?.Value;
            result.医疗机构编码 = document.FindAttribute("custodian/assignedCustodian/representedCustodianOrganization/id", "extension");
            result.报告地址 = document.FindAttribute("component/structuredBody/component/section/entry/observationMedia/value/reference", "value");
            result.ExternalId = result.报告号;
            return result;
        }
    }
}

/*
 * Turns an exam request message into a dynamic property bag. Parse loads the raw XML, finds the
 * POOR_IN200901UV element and copies header fields, patient ids and the order id from chosen child
 * paths into an ExpandoObject. The object is returned through its dictionary interface.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Xml.Linq;
using Telvevan.FsConnect.OpenAPI.Connectivity;

namespace Telvevan.External.BradaLix {
    public partial class BS002MessageHandler : IMessageHandler {
        public BS002MessageHandler() { }        

        /// <summary>
        /// Reads the POOR_IN200901UV exam request: the message header, the patient ids and the order
        /// number; ExternalId is "患者ID-医嘱号", as BS003 builds it.
        /// </summary>
        public IDictionary<string, object> Parse(string raw)
        {
            var message = XDocument.Parse(raw).FindChild("POOR_IN200901UV");
            // ExpandoObject implements IDictionary<string, object>, so each member assigned below
            // becomes a key of the returned dictionary.
            dynamic result = new ExpandoObject();
            result.消息ID = message.FindAttribute("id", "extension");
            result.消息创建时间 = message.FindAttribute("creationTime", "value");
            result.交互ID = message.FindAttribute("interactionId", "extension");
            result.接受者ID = message.FindAttribute("receiver/device/id/item[root=1.2.156.112658.1.1.19]", "extension");
            result.发送者ID = message.FindAttribute("sender/device/id/item[root=1.2.156.112658.1.1.19]", "extension");
            // The patient ids and the order number are read relative to placerGroup, so their
            // paths begin below controlActProcess/subject/placerGroup.
            var placerGroup = message.FindChild("controlActProcess/subject/placerGroup");
            result.域ID = placerGroup.FindAttribute("subject/patient/id/item[root=1.2.156.112658.1.2.1.2]", "extension");
            result.患者ID = placerGroup.FindAttribute("subject/patient/id/item[root=1.2.156.112658.1.2.1.3]", "extension");
            result.就诊号 = placerGroup.FindAttribute("subject/patient/id/item[root=1.2.156.112658.1.2.1.12]", "extension");
            result.医嘱号 = placerGroup.FindAttribute("component2/observationRequest/id/item[root=1.2.156.112658.1.2.1.22]", "extension");
            // For a 患者ID of P-7 and a 医嘱号 of 42, ExternalId is P-7-42.
            result.ExternalId = string.Format("{0}-{1}", result.患者ID, result.医嘱号);
            return result;
        }
    }    
}

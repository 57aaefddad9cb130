/*
 * Turns a raw XML message string into a flat dictionary of named fields by reading attributes at
 * fixed element paths under the POOR_IN200901UV root. Parse fills an ExpandoObject, which
 * implements IDictionary<string, object>, so each dynamic property it assigns becomes a key in the
 * returned dictionary. The header fields are read on every call. The placerGroup section, its
 * patient subsection and each order's specimen block are read only when their element is found, so
 * a missing section leaves its keys absent rather than set to null. Each repeated component2
 * element becomes one ExpandoObject in the list stored under 医嘱.
 */
using System.Collections.Generic;
using System.Dynamic;
using Telvevan.FsConnect.OpenAPI.Connectivity;
using System.Xml.Linq;
using Telvevan.External.BradaLix;

namespace Telvevan.External.BradaLix
{
    public partial class BS004MessageHandler : IMessageHandler
    {
        public IDictionary<string, object> Parse(string raw)
        {
            // XDocument.Parse throws on malformed XML, so bad input fails before any field is
            // read.
            var doc = XDocument.Parse(raw).FindChild("POOR_IN200901UV");
            // Declaring the object as dynamic lets every field be assigned as a property; the same
            // object is returned at the end through its dictionary interface.
            dynamic result = new ExpandoObject();
            result.消息ID = doc.FindAttribute("id", "extension");
            result.消息创建时间 = doc.FindAttribute("creationTime", "value");
            result.交互ID = doc.FindAttribute("interactionId", "extension");
            result.消息用途 = doc.FindAttribute("processingCode", "code");
            result.消息处理模式 = doc.FindAttribute("processingModeCode", "code");
            result.消息应答 = doc.FindAttribute("acceptAckCode", "code");
            // The receiver and sender ids are picked out by the same root value in the path
            // filter.
            result.接受者ID = doc.FindAttribute("receiver/device/id/item[root=1.2.156.112658.1.1.19]", "extension");
            result.发送者ID = doc.FindAttribute("sender/device/id/item[root=1.2.156.112658.1.1.19]", "extension");
            result.消息交互类型 = doc.FindAttribute("controlActProcess/code", "code");
            XElement placerGroup = doc.FindChild("controlActProcess/subject/placerGroup");
            // When placerGroup is not found, the result holds only the nine header keys assigned
            // above.
            if (placerGroup != null)
            {
                result.检验申请单状态 = placerGroup.FindAttribute("statusCode", "code");
                XElement subject = placerGroup.FindChild("subject/patient");
                // A missing patient element skips only these seven keys; the performer, location,
                // order and encounter keys below are still read.
                if (subject != null)
                {
                    result.域ID = subject.FindAttribute("id/item[root=1.2.156.112658.1.2.1.2]", "extension");
                    result.患者ID = subject.FindAttribute("id/item[root=1.2.156.112658.1.2.1.3]", "extension");
                    result.就诊号 = subject.FindAttribute("id/item[root=1.2.156.112658.1.2.1.12]", "extension");
                    result.病人科室编码 = subject.FindAttribute("providerOrganization/id/item", "extension");
                    result.病人科室名称 = subject.FindAttribute("providerOrganization/name/item/part", "value");
                    result.医疗机构代码 = subject.FindAttribute("providerOrganization/asOrganizationPartOf/wholeOrganization/id/item", "extension");
                    result.医疗机构名称 = subject.FindAttribute("providerOrganization/asOrganizationPartOf/wholeOrganization/name/item/part", "value");
                }
                result.操作日期 = placerGroup.FindAttribute("performer/time/any", "value");
                result.操作人编码 = placerGroup.FindAttribute("performer/assignedEntity/id/item", "extension");
                result.操作人姓名 = placerGroup.FindAttribute("performer/assignedEntity/assignedPerson/name/item/part", "value");
                result.执行科室编码 = placerGroup.FindAttribute("location/serviceDeliveryLocation/serviceProviderOrganization/id/item", "extension");
                result.执行科室名称 = placerGroup.FindAttribute("location/serviceDeliveryLocation/serviceProviderOrganization/name/item/part", "value");
                // The list is created before the loop so the callback has somewhere to append, and
                // a placerGroup with no component2 children still yields an empty 医嘱 list.
                result.医嘱 = new List<ExpandoObject>();
                placerGroup.ChildForeach("component2", (component2, index) =>
                    {
                        // The entry is appended first and then addressed as 医嘱[index], which
                        // assumes index equals the position of that new entry. For example, the
                        // third component2 must arrive with index 2, after three appends.
                        result.医嘱.Add(new ExpandoObject());
                        result.医嘱[index].医嘱序号 = component2.FindAttribute("sequenceNumber", "value");
                        result.医嘱[index].医嘱号 = component2.FindAttribute("observationRequest/id/item[root=1.2.156.112658.1.2.1.22]", "extension");
                        result.医嘱[index].申请单号 = component2.FindAttribute("observationRequest/id/item[root=1.2.156.112658.1.2.1.21]", "extension");
                        result.医嘱[index].报告号 = component2.FindAttribute("observationRequest/id/item[root=1.2.156.112658.1.2.1.24]", "extension");
                        result.医嘱[index].StudyInstanceUID = component2.FindAttribute("observationRequest/id/item[root=1.2.156.112658.1.2.1.30]", "extension");
                        result.医嘱[index].医嘱类别编码 = component2.FindAttribute("observationRequest/code", "code");
                        result.医嘱[index].医嘱类别名称 = component2.FindAttribute("observationRequest/code/displayName", "value");
                        XElement specimen = component2.FindChild("observationRequest/specimen/specimen");
                        // An order without a specimen element gets none of these four keys, but
                        // the fields after this block are still set on it.
                        if (specimen != null)
                        {
                            result.医嘱[index].标本条码号 = specimen.FindAttribute("id", "extension");
                            result.医嘱[index].采集日期 = specimen.FindAttribute("subjectOf1/specimenProcessStep/effectiveTime/any", "value");
                            result.医嘱[index].采集人Id = specimen.FindAttribute("subjectOf1/specimenProcessStep/performer/assignedEntity/id/item", "extension");
                            result.医嘱[index].采集人姓名 = specimen.FindAttribute("subjectOf1/specimenProcessStep/performer/assignedEntity/assignedPerson/name/item/part", "value");
                        }
                        result.医嘱[index].医嘱撤消原因 = component2.FindAttribute("observationRequest/reason/observation/value", "value");
                        result.医嘱[index].医嘱执行状态编码 = component2.FindAttribute("observationRequest/component1/processStep/code", "code");
                        result.医嘱[index].医嘱执行状态名称 = component2.FindAttribute("observationRequest/component1/processStep/code/displayName", "value");
                    });
                // These encounter fields are read once per placerGroup after the loop, no matter
                // how many orders were visited.
                result.就诊次数 = placerGroup.FindAttribute("componentOf1/encounter/id/item[root=1.2.156.112658.1.2.1.7]", "extension");
                result.就诊流水号 = placerGroup.FindAttribute("componentOf1/encounter/id/item[root=1.2.156.112658.1.2.1.6]", "extension");
                result.就诊类别编码 = placerGroup.FindAttribute("componentOf1/encounter/code", "code");
                result.就诊类别名称 = placerGroup.FindAttribute("componentOf1/encounter/code/displayName", "value");
            }
            // The ExpandoObject is returned as IDictionary<string, object>, so nested orders
            // appear as a List<ExpandoObject> value under the 医嘱 key.
            return result;
        }
    }
}

/*
 * Turns the EXAM and MESSAGEDATA entries of a parameter dictionary into one ExpandoObject holding
 * document header fields, patient and visit data, and a CDA信息 list with three sections in order:
 * patient information, the exam report, and the diagnosis. Both inputs are first turned into
 * dynamic JSON objects so their fields can be read by name. The REPORTURL entry picks the report's
 * media type and REPORT supplies its address. Each order item in the message data becomes one
 * report entry carrying the exam's stiffness and attenuation readings, and all timestamps come
 * from the local clock at call time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Telvevan.FsConnect.OpenAPI.Connectivity;
using RazorEngine;
using Newtonsoft.Json;

namespace Telvevan.External.BradaLix
{
    public partial class BS320MessageHandler : IMessageHandler
    {
        private System.Dynamic.ExpandoObject GetObject(IDictionary<string, object> dic)
        {
            // Serializing and deserializing to dynamic turns whatever object is stored under the
            // key into a JSON object, so fields such as ExamUID or 患者ID can be read by name
            // whatever the caller's type was.
            dynamic exam = JsonConvert.DeserializeObject<dynamic>(JsonConvert.SerializeObject(dic["EXAM"]));
            dynamic messagedata = JsonConvert.DeserializeObject<dynamic>(JsonConvert.SerializeObject(dic["MESSAGEDATA"]));
            // These checks fire when the stored value serializes to JSON null, which deserializes
            // back to null.
            if (exam == null)
            {
                throw new Exception("EXAM not exists or is null in parameter dictionary");
            }
            if (messagedata == null)
            {
                throw new Exception("MESSAGEDATA not exists or is null in parameter dictionary");
            }
            // Only the lowercased value matters, so "JPG" and "jpg" both select the image type
            // below.
            var reportType = dic["REPORTURL"].ToString().ToLower();
            var pathForPdf = dic["REPORT"].ToString();
            string FileOrigin = string.Empty;
            string FileManager = string.Empty;
            string deviceSerialNumber = exam.DeviceSerialNumber;

            string reportName = "001";//报告名称
            string reportProcessingDataType = "application/pdf";
            // jpg and jpeg give image/jpeg; pdf and every other value, including an empty string,
            // fall back to application/pdf.
            switch (reportType) //报告编码
            {
                case "jpg"://图片
                case "jpeg"://图片
                    reportProcessingDataType = "image/jpeg";
                    break;
                case "pdf":
                default:
                    reportProcessingDataType = "application/pdf";
                    break;
            }
            // The REPORT entry is used as the report address as is, whatever type REPORTURL
            // selected.
            var reportUrl = pathForPdf;

            string SigningTimeStr, SigningTime;
            dynamic medicalDocument, examReport;
            // Both strings come from DateTime.Now: the date alone is the document's effective
            // date, and the full timestamp serves as the author, reviewer and executor session
            // time.
            SigningTimeStr = DateTime.Now.ToString("yyyyMMdd");
            SigningTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            #region 文档附加信息
            medicalDocument = new System.Dynamic.ExpandoObject();
            medicalDocument.文档适用范围编码 = "CN";//文档适用范围编码
            medicalDocument.报告号 = exam.ExamUID;//报告号
            medicalDocument.文档标识名称 = "检查检验记录";//文档标识名称
            medicalDocument.文档标题文本 = "检查报告";//文档标题文本
            medicalDocument.文档生效日期 = SigningTimeStr;//文档生效日期
            medicalDocument.文档密级编码 = "N";//文档密级编码
            medicalDocument.文档语言编码 = "zh-CN";//文档语言编码
            medicalDocument.服务ID = "BS320";//服务ID
            medicalDocument.文档的操作版本 = "0";//文档的操作版本
            medicalDocument.域ID = messagedata.域ID;//域ID
            medicalDocument.患者ID = messagedata.患者ID;//患者ID
            medicalDocument.就诊号 = messagedata.就诊号;//就诊号
            medicalDocument.床位号 = messagedata.床号;//床位号
            medicalDocument.病人名称 = messagedata.姓名;//病人名称
            // Only the exact value "男" maps to M; any other value, including a missing field, maps
            // to F.
            medicalDocument.性别编码 = messagedata.性别 == "男" ? "M" : "F";// 性别编码
            medicalDocument.性别名称 = messagedata.性别;  //性别名称
            medicalDocument.出生日期 = messagedata.出生日期;//出生日期
            // Author, recorder and reviewer fields take FileManager and FileOrigin, which hold
            // empty strings here.
            medicalDocument.文档作者 = new List<object>
                {
                    new
                        {
                            作者会话ID = SigningTime,
                            作者工号 = FileManager,
                            作者姓名 = FileOrigin
                        }
                };//文档作者
            medicalDocument.记录者编码 = FileManager;//记录者编码
            medicalDocument.记录者名称 = FileOrigin;//记录者名称
            medicalDocument.医疗机构编码 = messagedata.医疗机构代码;//医疗机构编码

            medicalDocument.医疗机构名称 = messagedata.医疗机构名称;
            medicalDocument.电子签章号 = string.Empty;//文档的电子签章号
            medicalDocument.文档审核者 = new List<object>
                {
                    new
                        {
                            审核会话ID = SigningTime,
                            审核者工号 = FileManager,
                            审核者姓名 = FileOrigin
                        }
                }; //文档审核者
            medicalDocument.申请医生编码 = messagedata.开单医生编码;//申请医生编码
            medicalDocument.申请医生名称 = messagedata.开单医生姓名;//申请医生名称
            medicalDocument.申请科室编码 = messagedata.申请科室编码;//申请科室编码

            medicalDocument.申请科室名称 = messagedata.申请科室名称;//申请科室名称
            // Filled inside the order loop below with one order number per processed order item.
            medicalDocument.关联医嘱号 = new List<string>();//关联医嘱号
            medicalDocument.就诊次数 = messagedata.就诊次数;//就诊次数
            medicalDocument.就诊流水号 = messagedata.就诊流水号;//就诊流水号
            medicalDocument.就诊类别编码 = messagedata.就诊类别编码;//就诊类别编码
            medicalDocument.就诊类别名称 = messagedata.就诊类别名称;//就诊类别名称
            medicalDocument.CDA信息 = new List<object>();
            // First CDA section; the age text has its "岁" suffix removed, so "45岁" becomes "45",
            // and the null-conditional keeps a missing age as null.
            medicalDocument.CDA信息.Add(new
                {
                    信息代码 = "34076-0",
                    信息描述 = "文档中患者相关信息",
                    提供者 = messagedata.年龄?.ToString().Replace("岁", ""),
                    工作场地 = messagedata.病区编码,
                    地点 = messagedata.病区名
                });
            #endregion
            // Anonymous object held as dynamic; its properties are read-only, but the 检查报告条目 list
            // is a mutable reference, so entries added in the loop show up in this report.
            examReport = new
                {
                    信息代码 = "30954-2",
                    信息描述 = "检查",
                    报告名称 = reportName,
                    报告类型 = reportProcessingDataType,
                    报告地址 = reportUrl,
                    报告类别编码 = "101",
                    报告类别名称 = "检查报告",
                    检查号 = exam.ESUID,
                    诊断类别编码 = messagedata.诊断类别编码,
                    诊断类别名称 = messagedata.诊断类别名称,
                    检查报告条目 = new List<object>()
                };
            #region  获取客观信息----------超声检查
            // Walks each order request and each order item inside it, skipping null requests,
            // requests without items and null items, so an absent 申请单 leaves the report with no
            // entries and no related order numbers.
            if (messagedata.申请单 != null)
            {

                foreach (var orderRequest in messagedata.申请单)
                {
                    if (orderRequest != null && orderRequest.医嘱 != null)
                    {
                        foreach (var item in orderRequest.医嘱)
                        {
                            if (item != null)
                            {
                                string orderNo = item.医嘱号;//关联医嘱号
                                var checkProjectNo = item.检查项目编码;//检查项目编码 
                                var checkProjectName = item.检查项目名称; //检查项目名称;
                                // Every item gets the same result text, the exam's Comment, since
                                // it comes from the exam rather than the order item.
                                var checkResult = exam.Comment;//检查结果
                                var checkMethodNo = item.检查方法编码;//检查方法编码
                                var checkMethodName = item.检查方法名;//检查方法名
                                var checkPartNo = item.检查部位编码;//检查部位编码
                                var checkPartName = item.检查部位名称;//检查部位名称
                                var amenDeptNo = orderRequest.执行科室编码;
                                var amenDeptName = orderRequest.执行科室名称;

                                // Each item gets its own one-element execution list built from the
                                // request's executing department and the call-time timestamp.
                                var amenDept = new List<dynamic>();
                                amenDept.Add(new
                                {
                                    执行时间 = SigningTime,
                                    执行者编码 = FileManager,
                                    执行者名称 = FileOrigin,
                                    执行科室编码 = amenDeptNo,
                                    执行科室名称 = amenDeptName
                                });

                                dynamic examItem = new
                                   {
                                       检查项目编码 = checkProjectNo,//检查项目编码
                                       检查项目名称 = checkProjectName,//检查项目名称
                                       检查结果 = checkResult,//检查结果
                                       开始时间 = string.Empty,//开始时间 
                                       结束时间 = string.Empty,//结束时间 
                                       检查方法编码 = checkMethodNo,//检查方法编码
                                       检查方法名称 = checkMethodName,//检查方法名称
                                       检查部位编码 = checkPartNo,//检查部位编码
                                       检查部位名称 = checkPartName,//检查部位名称
                                       执行科室 = amenDept,//执行科室
                                       操作人员ID = string.Empty,//操作人员ID
                                       操作人员身份类别编码 = string.Empty,//操作人员身份类别编码
                                       操作人员身份类别名称 = string.Empty,//操作人员身份类别名称
                                       设备编号 = deviceSerialNumber,//设备编号
                                       检查报告结果编码 = string.Empty,
                                       检查报告结果名称 = string.Empty,
                                       检查报告科室编码 = string.Empty,
                                       检查报告科室名称 = string.Empty,
                                       检查报告医师编码 = string.Empty,
                                       检查报告医师名称 = string.Empty,
                                       仪器或医生客观所见信息 = new List<object>(),
                                       检查图片 = new List<object>()
                                   };
                                // The order number and the report entry are added together, so the
                                // two lists stay the same length and in the same order.
                                medicalDocument.关联医嘱号.Add(orderNo);
                                examReport.检查报告条目.Add(examItem);
                                // Findings are added after the entry is already in the report;
                                // that is safe because examItem holds a reference to the same list
                                // that is being appended to.
                                if (exam.StiffnessMedianValue != null)
                                {
                                    // The stored median is divided by ten and rounded to one
                                    // decimal, so a value of 123 becomes "12.3kPa" and 75 becomes
                                    // "7.5kPa".
                                    string stiffnessValue = string.Format("{0}kPa", Math.Round(exam.StiffnessMedianValue.Value / 10d, 1));
                                    examItem.仪器或医生客观所见信息.Add(new { 信息代码 = "77615-3", 信息描述 = "肝硬度", 提供者 = "SC", 工作场地 = stiffnessValue });
                                }
                                // The attenuation median is written unchanged with a "db/m"
                                // suffix; like stiffness, it is repeated on every order item.
                                if (exam.CAPMedian != null)
                                {
                                    string capValue = string.Format("{0}db/m", exam.CAPMedian);
                                    examItem.仪器或医生客观所见信息.Add(new { 信息代码 = "81894-8", 信息描述 = "超声衰减", 提供者 = "SC", 工作场地 = capValue });
                                }
                            }
                        }
                    }
                }
            }
            #endregion
            // Second CDA section, placed after the patient-information entry and before the
            // diagnosis.
            medicalDocument.CDA信息.Add(examReport);
            #region 获取诊断
            string docCode = "29308-4";
            string docName = "诊断";
            // The diagnosis section reuses the message data's diagnosis category fields, which the
            // exam report above also carries.
            medicalDocument.CDA信息.Add(new
            {
                信息代码 = docCode,
                信息描述 = docName,
                诊断类别编码 = messagedata.诊断类别编码,
                诊断类别名称 = messagedata.诊断类别名称,
                疾病编码 = messagedata.疾病编码,
                疾病名称 = messagedata.疾病名称
            });
            #endregion
            // Returned as the ExpandoObject built above, whose members are the Chinese-named
            // fields set in this method.
            return medicalDocument;
        }
    }
}

/*
 * Builds the BS004 status message as a dynamic object from an incoming dictionary. The command
 * type picks an order status code and text, and the exam supplies the access number. The patient
 * data under MESSAGEDATA fills the header fields and the order list, which gets one entry per
 * order under each application form.
 */
using System;
using System.Dynamic;
using System.Collections.Generic;
using Newtonsoft.Json;
using Telvevan.FsConnect.OpenAPI.Connectivity;

namespace Telvevan.External.BradaLix
{
    /// <summary>
    /// BS004消息处理器
    /// </summary>
    public partial class BS004MessageHandler : IMessageHandler
    {
        private ExpandoObject GetObject(IDictionary<string, object> dic)
        {
            // The dictionary indexer throws if COMMANDTYPE, EXAM or MESSAGEDATA is absent, so all
            // three keys must be present even when their values are null.
            int commandtype = Convert.ToInt32(dic["COMMANDTYPE"]);
            // The JSON round trip turns whatever object is stored into a dynamic JSON object whose
            // fields can be read by name; a null EXAM comes back as null.
            dynamic exam = JsonConvert.DeserializeObject(JsonConvert.SerializeObject(dic["EXAM"]));
            dynamic patient = JsonConvert.DeserializeObject(JsonConvert.SerializeObject(dic["MESSAGEDATA"]));
            dynamic obj = new ExpandoObject();
            string accessNumber = string.Empty;
            if (exam != null)
            {
                // With no exam, accessNumber stays empty, and that empty value is still copied
                // into every order entry.
                accessNumber = exam.ExamUID;
            }
            // 检查状态的返回
            string status = string.Empty;
            string narrative = string.Empty;
            // Command types not listed here, such as 4, leave status and narrative empty, yet the
            // message is still built and returned.
            switch (commandtype)
            {
                case 1:
                    {
                        // Only the visit category name "住院" gives 91; any other value, including a
                        // missing one, gives 92.
                        status = patient.就诊类别名称 == "住院" ? "91" : "92";
                        narrative = "检查报告已审核";
                    }
                    break;
                case 2:
                    status = "51";
                    narrative = "检查已到检";
                    break;
                case 3:
                    status = "79";
                    narrative = "已取消";
                    break;
                case 5:
                    status = "100";
                    narrative = "报告召回";
                    break;
                case 6:
                    status = "73";
                    narrative = "检查已完成";
                    break;
            }

            #region 公共部分(主键)
            obj.消息ID = "BS004";             // 消息id
            // The creation time is to the second, while the operation date below is only to the
            // minute.
            obj.消息创建时间 = DateTime.Now.ToString("yyyyMMddHHmmss");            // 消息创建时间
            obj.交互ID = "POOR_IN200901UV23";              // 交互ID
            obj.消息用途 = "P";               // 消息用途
            obj.消息处理模式 = "R";           // 消息处理模式
            obj.消息应答 = "NE";              // 消息应答
            obj.接受者ID = patient.接受者ID;          // 接受者
            obj.发送者ID = patient.发送者ID;          // 发送者
            obj.消息交互类型 = "new";                  // 消息交互类型
            obj.检验申请单状态 = "active";                  // 检验申请单状态
            obj.域ID = patient.域ID;
            obj.患者ID = patient.患者ID;
            obj.就诊号 = patient.就诊号;
            obj.病人科室编码 = patient.病人科室编码;
            obj.病人科室名称 = patient.病人科室名称;
            obj.医疗机构代码 = patient.医疗机构代码;
            obj.医疗机构名称 = patient.医疗机构名称;
            obj.操作日期 = DateTime.Now.ToString("yyyyMMddHHmm");
            obj.操作人编码 = string.Empty;
            obj.操作人姓名 = string.Empty;
            // The executing department is filled from the patient's applying department fields.
            obj.执行科室编码 = patient.申请科室编码;
            obj.执行科室名称 = patient.申请科室名称;
            obj.就诊次数 = patient.就诊次数;
            obj.就诊流水号 = patient.就诊流水号;
            obj.就诊类别编码 = patient.就诊类别编码;
            obj.就诊类别名称 = patient.就诊类别名称;
            #endregion
            obj.医嘱 = new List<object>();
            // Pre-increment means numbering starts at 2: the first order gets "2" and the third
            // gets "4".
            int yzh = 1;
            // Null forms, forms without orders, and null orders are skipped rather than ending the
            // loop.
            if (patient.申请单 != null)
            {
                foreach (var item in patient.申请单)
                {
                    if (item != null)
                    {
                        if (item.医嘱 != null)
                        {
                            foreach (var itemyz in item.医嘱)
                            {
                                if (itemyz != null)
                                {
                                    obj.医嘱.Add(new
                                    {
                                        医嘱号 = (++yzh).ToString(),
                                        申请单项目编码 = itemyz.医嘱号,
                                        检查申请单编号 = item.检查申请单编号,
                                        医嘱编码 = accessNumber,
                                        医嘱名称 = string.Empty,
                                        医嘱类型编码 = item.医嘱类型编码,
                                        医嘱类型名称 = item.医嘱类型名称,
                                        收费编码 = string.Empty,
                                        下医嘱时间 = DateTime.Now.ToString("yyyyMMddHHmmss"),
                                        医生姓名 = string.Empty,
                                        医生编码 = string.Empty,
                                        医嘱备注 = string.Empty,
                                        医嘱状态编码 = status,
                                        医嘱状态名称=narrative
                                    });
                                }
                            }
                        }
                    }
                }
            }
            return obj;
        }
    }
}

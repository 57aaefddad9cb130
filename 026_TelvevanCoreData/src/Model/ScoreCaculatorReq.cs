using System;
using System.Collections.Generic;

namespace Telvevan.Core.Data.Model
{
    /// <summary>
    /// 评分计算请求请求
    /// </summary>
    public class ScoreCaculatorReq
    {
        /// <summary> 
        /// 患者Id
        /// </summary>
        public int PatientID { get; set; }

        /// <summary> 
        /// 检查UID 
        /// </summary>
        public string ExamUID { get; set; }

        /// <summary> 
        /// 性别
        /// </summary>
        public Gender? Gender { get; set; }

        /// <summary>
        /// 生日
        /// </summary>
        public DateTime? DateOfBirth { get; set; }

        /// <summary>
        /// 糖尿病史
        /// </summary>
        public bool? DM { get; set; }

        /// <summary>
        /// 门冬AST
        /// </summary>
        public double? AST { get; set; }

        /// <summary>
        /// 丙氨酸转氨酶ALT
        /// </summary>
        public double? ALT { get; set; }

        /// <summary>
        /// 血小板计数PLT
        /// </summary>
        public double? PLT { get; set; }

        /// <summary>
        /// 总胆红素TBIL
        /// </summary>
        public double? TBIL { get; set; }

        /// <summary>
        /// 白蛋白ALB
        /// </summary>
        public double? ALB { get; set; }

        /// <summary>
        /// 接收到的工作单ID 
        /// </summary> 
        public string WorklistUID { get; set; }

        /// <summary>
        /// Initialized empty so a request with no score types is an empty list, not null.
        /// </summary>
        public List<ScoreIllustrateEnum> ScoreTypeList { get; set; } = new List<ScoreIllustrateEnum>();
    }
}

using ProtoBuf;

namespace Telvevan.Core.Data
{
    /// <summary>
    /// Repeats the MessageV8 FibroMax fields on a MessageV7 base, without protobuf numbers.
    /// </summary>
    public class ScoreMessageV1 : MessageV7
    {
        #region FibroMax 计分相关的属性

        /// <summary>
        /// FibroMax AminoTransferase AST
        /// </summary>
        public string AST { get; set; }
        /// <summary>
        /// FibroMax AlanineAminotransferase ALT
        /// </summary>
        public string ALT { get; set; }
        /// <summary>
        /// FibroMax Platelets PLT
        /// </summary>
        public string PLT { get; set; }
        /// <summary>
        /// FibroMax Total Bilirubin TBIL
        /// </summary>
        public string TBIL { get; set; }
        /// <summary>
        /// FibroMax Albumin ALB
        /// </summary>
        public string ALB { get; set; }
        /// <summary>
        /// FibroMax 指标计时时间 ScoreTime
        /// </summary>
        public string ScoreTime { get; set; }

        /// <summary>
        /// 扫描 6 个肝病指标
        /// </summary>
        public bool IsScoreReport { get; set; } = false;

        /// <summary>
        /// 适应症：true 为新增 ，false 为启用设置
        /// </summary>
        public bool IsNewIndication { get; set; } = false;
        #endregion
    }
}

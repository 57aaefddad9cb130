using MsgPack.Serialization;

namespace Telvevan.FibroViewLite.Service
{
    /// <summary>
    /// Each MessagePackMember index fixes a field's place in the packed QR data; existing indexes
    /// must not change or be reused, and new fields take the next free index.
    /// </summary>
    public class EsQRCodeV3
    {
        /// <summary>
        /// 患者名字
        /// </summary>
        [MessagePackMember(0)]
        public string FirstName { get; set; }

        /// <summary>
        /// 患者姓氏
        /// </summary>
        [MessagePackMember(1)]
        public string LastName { get; set; }

        /// <summary>
        /// 出生日期
        /// </summary>
        [MessagePackMember(2)]
        public int? BirthDate { get; set; }

        /// <summary>
        /// 患者性别
        /// </summary>
        [MessagePackMember(3)]
        public char? Gender { get; set; }

        /// <summary>
        /// 患者编号
        /// </summary>
        [MessagePackMember(4)]
        public string Code { get; set; }

        /// <summary>
        /// 访视编号
        /// </summary>
        [MessagePackMember(5)]
        public string StudyCode { get; set; }

        /// <summary>
        /// 研究编号
        /// </summary>
        [MessagePackMember(6)]
        public string PatientCode { get; set; }

        /// <summary>
        /// 检查UID
        /// </summary>
        [MessagePackMember(7)]
        public string ExamUID { get; set; }


        /// <summary>
        /// 身高
        /// </summary>
        [MessagePackMember(8)]
        public int? Height { get; set; }

        /// <summary>
        /// 体重
        /// </summary>
        [MessagePackMember(9)]
        public int? Weight { get; set; }

        /// <summary>
        /// 适应症
        /// </summary>
        [MessagePackMember(10)]
        public string Indication { get; set; }

        /// <summary>
        /// 施测者
        /// </summary>
        [MessagePackMember(11)]
        public string Operator { get; set; }

        /// <summary>
        /// 参考医生
        /// </summary>
        [MessagePackMember(12)]
        public string RefPhysician { get; set; }

        /// <summary>
        /// 检查类型
        /// </summary>
        [MessagePackMember(13)]
        public string ExamType { get; set; }

        /// <summary>
        /// 肝硬度结果 (单位0.01kpa,精度0.5)
        /// </summary>
        [MessagePackMember(14)]
        public int? StiffMedian { get; set; }

        /// <summary>
        /// 肝硬度IQR，单位 0.01kpa, 精度0.5
        /// </summary>
        [MessagePackMember(15)]
        public int? StiffIQR { get; set; }

        /// <summary>
        /// CAP结果，单位0.01db/m， 精度1
        /// </summary>
        [MessagePackMember(16)]
        public int? CapMedian { get; set; }

        /// <summary>
        /// CAP IQR，单位 0.01db/m，精度1
        /// </summary>
        [MessagePackMember(17)]
        public int? CapIQR { get; set; }

        /// <summary>
        /// 增强CAP均值 mean，单位0.01db/m， 精度1
        /// </summary>
        [MessagePackMember(18)]
        public int? EnhancedCapMean { get; set; }

        /// <summary>
        /// 增强CAP SD，单位0.01db/m， 精度1
        /// </summary>
        [MessagePackMember(19)]
        public int? EnhancedCapSD { get; set; }

        /// <summary>
        /// 增强CAP progress 
        /// </summary>
        [MessagePackMember(20)]
        public int? EnhancedCapProgress { get; set; }

        /// <summary>
        /// 剪切波速SS，0.01m/s
        /// </summary>
        [MessagePackMember(21)]
        public int? SwSpeedMedian { get; set; }

        /// <summary>
        /// 操作总测量次数 
        /// </summary>
        [MessagePackMember(22)]
        public int? TotalMeasureNum { get; set; }

        /// <summary>
        /// 有效测量次数
        /// </summary>
        [MessagePackMember(23)]
        public int? ValidMeasureNum { get; set; }

        /// <summary>
        /// 设备型号
        /// </summary>
        [MessagePackMember(24)]
        public char DeviceModel { get; set; }

        /// <summary>
        /// 机构名称
        /// </summary>
        [MessagePackMember(25)]
        public string Inistitution { get; set; }

        #region 扩充
        /// <summary>
        /// 数据匿名否，true匿名数据（CAP，STIFF去除），false非匿名数据
        /// </summary>
        [MessagePackMember(26)]
        public bool? IsDataAnonymous { get; set; }

        /// <summary>
        /// CAP开关变量，true：CAP可用，false：CAP不可用。
        /// </summary>
        [MessagePackMember(27)]
        public bool? IsCapEnabled { get; set; }

        /// <summary>
        /// 增强CAP算法开关变量，true：增强CAP算法用，false：增强CAP算法不可用。
        /// </summary>
        [MessagePackMember(28)]
        public bool? IsEnhancedAlgorithm { get; set; }

        /// <summary>
        /// 矫正后的数据,true：数据已矫正，false：数据未矫正
        /// </summary>
        [MessagePackMember(29)]
        public bool? IsProbleCalibrated { get; set; }

        /// <summary>
        /// 软件版本号
        /// </summary>
        [MessagePackMember(30)]
        public string SoftwareVersion { get; set; }
        #endregion
    }
}

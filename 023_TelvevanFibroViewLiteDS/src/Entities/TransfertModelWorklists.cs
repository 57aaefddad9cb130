/*
 * XML worklist entry and the Worklists list that wraps entries. Each entry holds one patient plus
 * the appointment's begin and end times, status, comment, arrival flag and arrival time.
 */
using System;
using System.Xml.Serialization;

namespace Telvevan.FibroViewLite.DS.Entities
{
    /// <summary>
    /// 工作清单
    /// </summary>
    [XmlRootAttribute("Worklist", Namespace = "http://www.telvevan.com/hr/definition", IsNullable = false)]
    public class TransfertModelWorklist
    {

        public string Uid { get; set; }
        /// <summary>
        /// 患者基本信息
        /// </summary>
        public TransfertModelPatient Patient { get; set; }

        /// <summary>
        /// 开始预约时间
        /// </summary>
        public DateTime Timebegin { get; set; }

        /// <summary>
        /// 预约结束时间
        /// </summary>
        public DateTime Timeend { get; set; }

        /// <summary>
        /// Timebegin has no Specified flag, so it is always written. Timeend, Status, Isarrived and
        /// Timearrival are written only when their flag is true. After reading, a false flag means
        /// the element was absent and the property holds its default, such as DateTime.MinValue or
        /// false.
        /// </summary>
        [XmlIgnore()]
        public bool TimeendSpecified { get; set; }

        /// <summary>
        /// 预约状态
        /// </summary>
        public WorklistStatus Status { get; set; }

        [XmlIgnore()]
        public bool StatusSpecified { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// 是否抵达
        /// </summary>
        public bool Isarrived { get; set; }

        [XmlIgnore()]
        public bool IsarrivedSpecified { get; set; }

        /// <summary>
        /// 抵达时间
        /// </summary>
        public DateTime Timearrival { get; set; }

        [XmlIgnore()]
        public bool TimearrivalSpecified { get; set; }
    }

    [XmlRootAttribute("Worklists", Namespace = "http://www.telvevan.com/hr/definition", IsNullable = false)]
    public class TransfertModelWorklists
    {
        /// <summary>
        /// Written as an Items element with one Worklist child per entry.
        /// </summary>
        [XmlArrayItemAttribute("Worklist", IsNullable = false)]
        public TransfertModelWorklist[] Items { get; set; }
    }
}

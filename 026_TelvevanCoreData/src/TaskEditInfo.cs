/*
 * Maps a task definition in the TaskEditInfo table. The fields are grouped for the trigger, the
 * schedule, the filter on received exams, automatic PDF report settings and an alarm report
 * channel, with flags for started and soft-deleted.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Telvevan.Core.Data
{
    [Table("TaskEditInfo")]
    public class TaskEditInfo
    {
        public TaskEditInfo()
        {
            // A new task starts at the local time of its construction unless StartTime is set
            // later.
            this.StartTime = DateTime.Now;
        }

        [Key]
        public int ID { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public TaskTriggerEnum TaskTriggerEnum { get; set; }

        public string CustomScript { get; set; }

        #region 计划任务
        public ScheduleType ScheduleType { get; set; }

        public DateTime StartTime { get; set; }

        /// <summary>
        /// Unlike in Schedule, this field and DayOfMonth are not nullable, so an unset value reads
        /// as Sunday and 0 instead of "none".
        /// </summary>
        public DayOfWeek WeekDay { get; set; }

        public int DayOfMonth { get; set; }
        #endregion

        #region 检查接收筛选条件
        public ActionType ActionType { get; set; }

        public ActionDataType ActionDataType { get; set; }

        public string DeviceFilter { get; set; }

        public PublishStatusEnums PublishStatus { get; set; }
        #endregion

        #region 自动生成PDF报告
        public string ReportTemplate { get; set; }

        /// <summary>
        /// Uses the report kind enum nested inside Schedule.
        /// </summary>
        public Core.Data.Schedule.ReportType ReportType { get; set; }

        public DateSelectorRange DateSelectorRange { get; set; }

        public int? DateNumber { get; set; }

        public int? DataCount { get; set; }
        #endregion

        #region 告警报表
        public int? ChannelID { get; set; }

        #endregion 告警报表

        public bool IsStart { get; set; }

        public bool IsDeleted { get; set; }
    }
}

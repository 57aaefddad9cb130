/*
 * Describes when a task runs: a schedule type, a start time, and optionally a weekday or a day of
 * the month. A nested enum lists the report kinds, each with a display description.
 */
using System;
using System.ComponentModel;

namespace Telvevan.Core.Data
{
    public class Schedule
    {
        public enum ReportType
        {
            [Description("FS报告")]
            FSReport,
            [Description("评分报告")]
            ScoreReport,
            [Description("FS和Score融合模板")]
            FSScoreReport
        }
        public ScheduleType ScheduleType { get; set; }

        public DateTime StartTime { get; set; }

        public DayOfWeek? WeekDay { get; set; }

        public int? DayOfMonth { get; set; }

        /// <summary>
        /// The base constructor sets both options to null, so a schedule built here carries neither
        /// a weekday nor a day of the month.
        /// </summary>
        public Schedule(ScheduleType type, DateTime startTime)
        {
            this.ScheduleType = type;
            this.StartTime = startTime;
            this.WeekDay = null;
            this.DayOfMonth = null;
        }

        /// <summary>
        /// Chains to the base constructor first and then sets only WeekDay, so DayOfMonth stays
        /// null.
        /// </summary>
        public Schedule(ScheduleType type, DateTime startTime, DayOfWeek weekDay)
            : this(type, startTime)
        {
            this.WeekDay = weekDay;
        }

        /// <summary>
        /// Sets only DayOfMonth, and stores the value as given with no range check.
        /// </summary>
        public Schedule(ScheduleType type, DateTime startTime, int dayOfMonth)
            : this(type, startTime)
        {
            this.DayOfMonth = dayOfMonth;
        }
    }
}

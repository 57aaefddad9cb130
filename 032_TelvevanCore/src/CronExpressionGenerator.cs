using System;

namespace Telvevan.Core
{
    /// <summary>
    /// cron 表达式生成
    /// </summary>
    public class CronExpressionGenerator
    {
        /// <summary>
        /// 生成每日触发的cron表达式
        /// </summary>
        /// <param name="hour">小时 0-23</param>
        /// <param name="minute">分钟 0-59</param>
        /// <param name="second">秒 0-59，默认为0</param>
        /// <returns>cron表达式</returns>
        public static string GenerateDailyCronExpression(int hour, int minute, int second = 0)
        {
            // Six fields, starting with seconds. Values are not range-checked, so hour 25 yields
            // an invalid expression rather than an exception. Example: (8, 30) gives "0 30 8 * *
            // ?", daily at 08:30:00.
            return $"{second} {minute} {hour} * * ?";
        }

        /// <summary>
        /// 生成每周特定天触发的cron表达式
        /// </summary>
        /// <param name="hour">小时 0-23</param>
        /// <param name="minute">分钟 0-59</param>
        /// <param name="dayOfWeek">星期几</param>
        /// <param name="second">秒 0-59，默认为0</param>
        /// <returns>cron表达式</returns>
        public static string GenerateWeeklyCronExpression(int hour, int minute, DayOfWeek dayOfWeek, int second = 0)
        {
            // Produces the full upper-case name, so Monday becomes "MONDAY", not "MON".
            string day = dayOfWeek.ToString().ToUpper();
            // 对于周表达式，第4位必须是?表示不关心特定日期
            return $"{second} {minute} {hour} ? * {day}";
        }

        /// <summary>
        /// 生成每月特定日期触发的cron表达式
        /// </summary>
        /// <param name="day">日 1-31</param>
        /// <param name="hour">小时 0-23</param>
        /// <param name="minute">分钟 0-59</param>
        /// <param name="second">秒 0-59，默认为0</param>
        /// <returns>cron表达式</returns>
        public static string GenerateMonthlyCronExpression(int day, int hour, int minute, int second = 0)
        {
            // Example: (15, 2, 0) gives "0 0 2 15 * ?", at 02:00 on the 15th of each month.
            return $"{second} {minute} {hour} {day} * ?";
        }

        /// <summary>
        /// 生成每小时触发的cron表达式
        /// </summary>
        /// <param name="minute">分钟 0-59</param>
        /// <param name="second">秒 0-59，默认为0</param>
        /// <returns>cron表达式</returns>
        public static string GenerateHourlyCronExpression(int minute, int second = 0)
        {
            // Example: (5) gives "0 5 * * * ?", five minutes past every hour.
            return $"{second} {minute} * * * ?";
        }
    }
}

/*
 * Turns exam records from an exam data source into chart data points: counts per recent day, week,
 * month and year, plus histograms of the Cap and Stiffness values. GetExamCounts fetches the exams
 * once and projects each exam into date texts and measured values. It then adds one lazy query for
 * each GroupBy flag that is set, in the fixed order day, week, month, year, cap, stiffness. The
 * Recent helpers build the calendar slots that period counts are left-joined against, so periods
 * with no exams still appear with a count of zero. GetCapDistributions and
 * GetStiffnessDistributions are simpler single-query histograms over the same source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Data
{
    public class AnalyticsService : IAnalyticsService
    {
        /// <summary>
        /// Queried once per public call with the caller's request; only the constructor assigns it.
        /// </summary>
        private IBasicExamDataSource _examDataSource;

        public AnalyticsService(IBasicExamDataSource examDataSource)
        {
            _examDataSource = examDataSource;
        }

        /// <summary>
        /// Returns one sequence per selected GroupBy flag, so a grouping's array index depends on
        /// which flags are set. For example, with Week and CapDis set, index 0 holds weeks and
        /// index 1 holds cap buckets. When the source returns null, the array is empty.
        /// </summary>
        public async Task<IEnumerable<DataPoint>[]> GetExamCounts(AnalyticsRequest request)
        {
            var resultList = new List<IEnumerable<DataPoint>>();

            var exams = await _examDataSource.Get(request);
            var groupBy = request.GroupBy;
            if (exams != null)
            {
                // Week numbering must agree with RecentWeeks, which uses the same rule and first
                // weekday, because weeks are matched only by their formatted text.
                var weekRule = CalendarWeekRule.FirstFourDayWeek;
                var firstWeekDay = DayOfWeek.Monday;
                var calendar = Thread.CurrentThread.CurrentCulture.Calendar;

                // This query is deferred, so each selected grouping below re-enumerates it. An
                // exam without a date gets null date texts and never matches a recent period. The queries are
                // stored unevaluated, so they run when the caller enumerates the result.
                var samples = exams.Select(e => new { 
                    e = e, 
                    dateString = e.Date?.ToString(request.FormatOptions.DateFormat) 
                }).Select(a => new {
                    a = a,
                    year = a.e.Date?.ToString(request.FormatOptions.YearFormat)
                }).Select(a => new {
                    a = a,
                    week = a.a.e.Date.HasValue ? string.Format(request.FormatOptions.WeekFormat, a.year, calendar.GetWeekOfYear(a.a.e.Date.Value, weekRule, firstWeekDay)) : null
                }).Select(a => new {
                    a = a,
                    month = a.a.a.e.Date?.ToString(request.FormatOptions.MonthFormat)
                }).Select(a => new {
                    a = a,
                    date = a.a.a.a.e.Date.GetValueOrDefault().Date
                }).Select(a => new
                {
                    dateString = a.a.a.a.a.dateString,
                    date = a.date,
                    month = a.a.month,
                    week = a.a.a.week,
                    year = a.a.a.a.year,
                    count = 1,
                    cap = a.a.a.a.a.e.Cap,
                    stiffness = a.a.a.a.a.e.Stiffness,
                });



                // RecentDays gives ShowDays + 1 dates ending today, and each date is left-joined
                // to samples by date. A day with no exams gets a single null partner and sums to
                // 0. With ShowDays = 2 on a Friday, the points are Wednesday, Thursday and Friday.
                if (groupBy.HasFlag(GroupByEnum.Day))
                {
                    resultList.Add(RecentDays(request.ShowDays)
                            .GroupJoin(samples,
                                d => d,
                                i => i.date,
                                (d, temp) => new { d, temp })
                            .SelectMany(a => a.temp.DefaultIfEmpty(), (a, t) => new { a, t })
                            .GroupBy(a => a.a.d,
                                a => new { a.a.d, a.t })
                            .Select(g => new DataPoint
                            {
                                Label = g.Key.ToString(request.FormatOptions.DateFormat),
                                YValue = g.Sum(a => a.t?.count ?? 0),
                                DateValue = g.Key
                            }));
                }
                // Seven week slots (six back plus the current one) are matched to samples by week
                // text. A slot's text is built from the slot date's numeric Year, while a sample's
                // text uses the year formatted with YearFormat, so they meet only when both render
                // the year alike. DateValue is the slot's date, which falls on today's weekday.
                if (groupBy.HasFlag(GroupByEnum.Week))
                {
                    resultList.Add(RecentWeeks(6, request.FormatOptions.WeekFormat)
                            .GroupJoin(samples,
                                w => w.Value,
                                i => i.week,
                                (w, temp) => new { w, temp })
                            .SelectMany(a => a.temp.DefaultIfEmpty(), (a, i) => new { a, i })
                            .GroupBy(a => a.a.w.Value,
                                a => new { a.a.w, a.i })
                            .Select(g => new DataPoint
                            {
                                Label = g.Key,
                                YValue = g.Sum(a => a.i?.count ?? 0),
                                DateValue = g.FirstOrDefault().w.FirstDay
                            }));
                }
                // Seven month slots run from six months ago to this month and are matched on their
                // MonthFormat text. DateValue keeps today's day of month, clamped by AddMonths in
                // shorter months: 31 March minus one month gives 28 or 29 February.
                if (groupBy.HasFlag(GroupByEnum.Month))
                {
                    resultList.Add(RecentMonths(6, request.FormatOptions.MonthFormat)
                            .GroupJoin(samples,
                                m => m.ToString(request.FormatOptions.MonthFormat),
                                i => i.month,
                                (m, temp) => new { m, temp })
                            .SelectMany(a => a.temp.DefaultIfEmpty(), (a, i) => new { a, i })
                            .GroupBy(a => a.a.m.ToString(request.FormatOptions.MonthFormat),
                                a => new { a.a.m, a.i })
                            .Select(g => new DataPoint
                            {
                                Label = g.Key,
                                YValue = g.Sum(a => a.i?.count ?? 0),
                                DateValue = g.FirstOrDefault().m
                            }));
                }
                // Seven year slots run from six years ago to this year and are matched on their
                // YearFormat text, so the join works only if YearFormat renders just the year.
                if (groupBy.HasFlag(GroupByEnum.Year))
                {
                    resultList.Add(RecentYears(6, request.FormatOptions.YearFormat)
                        .GroupJoin(samples,
                            y => y.ToString(request.FormatOptions.YearFormat),
                            i => i.year,
                            (y, temp) => new { y, temp })
                        .SelectMany(a => a.temp.DefaultIfEmpty(), (a, i) => new { a, i })
                        .GroupBy(a => a.a.y.ToString(request.FormatOptions.YearFormat),
                            a => new { a.a.y, a.i })
                        .Select(g => new DataPoint
                        {
                            Label = g.Key,
                            YValue = g.Sum(a => a.i?.count ?? 0),
                            DateValue = g.FirstOrDefault().y
                        }));
                }
                // Covers all fetched exams, not only recent ones, by flooring Cap to a multiple of
                // 10. Cap 237 goes to bucket 230, and a missing Cap goes to bucket 0. Buckets come
                // out in the order their first exam appears, not sorted.
                if (groupBy.HasFlag(GroupByEnum.CapDis))
                {
                    resultList.Add(samples
                            .Select(i => new { i, cap = Math.Floor((i.cap ?? 0) / 10d) * 10d })
                            .GroupBy(a => a.cap,
                                a => new { a.i, a.cap })
                            .Select(g => new DataPoint
                            {
                                Label = g.Key.ToString(),
                                YValue = g.Sum(a => a.i?.count ?? 0),                                
                                XValue = g.Key
                            }));
                }
                // Values above 10 are rounded to whole numbers with banker's rounding, so 12.5
                // gives 12 and 13.5 gives 14. Values at or below 10 keep their decimals. The
                // result is then raised to at least 1, so a missing stiffness or 0.4 lands in
                // bucket 1.
                if (groupBy.HasFlag(GroupByEnum.StiffnessDis))
                {
                    resultList.Add(samples
                            .Select(i => new { i, stiffness = Math.Max(1, i.stiffness > 10 ? Math.Round(i.stiffness ?? 0, 0) : i.stiffness ?? 0) })
                            .GroupBy(a => a.stiffness,
                                a => new { a.i, a.stiffness })
                            .Select(g => new DataPoint
                            {
                                Label = g.Key.ToString(),
                                YValue = g.Sum(a => a.i?.count ?? 0),                                
                                XValue = g.Key
                            }));
                }
            }

            return resultList.ToArray();
        }

        /// <summary>
        /// Yields year + 1 dates one year apart, from today minus year years up to today. Like the
        /// other Recent helpers it is an iterator, so DateTime.Now is read when the caller
        /// enumerates the result, not when GetExamCounts is called.
        /// </summary>
        IEnumerable<DateTime> RecentYears(int year, string yearFormat)
        {
            var from = DateTime.Now.Date.AddYears(-year);
            for (var i = 0; i <= year; i++)
            {
                yield return from.AddYears(i);
            }
        }

        /// <summary>
        /// Yields month + 1 dates one month apart ending today; month = 6 on 15 August gives 15
        /// February through 15 August.
        /// </summary>
        IEnumerable<DateTime> RecentMonths(int month, string monthFormat)
        {
            var from = DateTime.Now.Date.AddMonths(-month);
            for (var i = 0; i <= month; i++)
            {
                yield return from.AddMonths(i);
            }

        }

        /// <summary>
        /// Steps back weeks * 7 days and yields weeks + 1 slots a week apart, each labelled with
        /// its year and week number through weekFormat; with weeks = 6, the first slot is 42 days
        /// before today. FirstDay is that step date itself, not the week's Monday. The culture
        /// calendar is read when the slots are enumerated.
        /// </summary>
        IEnumerable<Week> RecentWeeks(int weeks, string weekFormat)
        {
            var weekRule = CalendarWeekRule.FirstFourDayWeek;
            var firstWeekDay = DayOfWeek.Monday;
            var calendar = Thread.CurrentThread.CurrentCulture.Calendar;

            var from = DateTime.Now.Date.AddDays(-weeks * 7); 
            for (var i = 0; i <= weeks; i++)
            {
                var date = from.AddDays(i * 7);
                yield return new Week
                {
                    FirstDay = date,
                    Value = string.Format(weekFormat,
                        date.Year,
                        calendar.GetWeekOfYear(date, weekRule, firstWeekDay))
                };
            }
        }

        /// <summary>
        /// Yields days + 1 midnight dates, oldest first, ending with today; days = 0 yields only
        /// today.
        /// </summary>
        IEnumerable<DateTime> RecentDays(int days)
        {
            var from = DateTime.Now.Date.AddDays(-days);
            for (var i = 0; i <= days; i++)
            {
                yield return from.Date.AddDays(i);
            }
        }

        /// <summary>
        /// Rounds Cap to the nearest multiple of 10 instead of flooring it: 237 gives 240, and
        /// midpoints go to the even ten, so 225 gives 220 while 235 gives 240. Label text follows
        /// the current culture. The query is returned unevaluated, and a null exam list gives an
        /// empty sequence.
        /// </summary>
        public async Task<IEnumerable<DataPoint>> GetCapDistributions(AnalyticsRequest request)
        {
            var exams = await _examDataSource.Get(request);
            if (exams != null)
            {
                return exams.Select(e => new
                {
                    e = e,
                    label = string.Format("{0}", Math.Round((e.Cap ?? 0) / 10d, 0) * 10d)
                }).Select(a => new
                {
                    a = a,
                    count = 1
                }).Select(a => new
                {
                    label = a.a.label,
                    count = a.count
                })
                    .GroupBy(a => a.label)
                    .Select(g => new DataPoint
                    {
                        Label = g.Key,
                        YValue = g.Sum(i => i.count)
                    });
            }
            return Enumerable.Empty<DataPoint>();
        }

        /// <summary>
        /// Rounds every stiffness to a whole number, with no lower bound of 1 as in the
        /// StiffnessDis grouping. A value of 7.3 is counted under "7", and a missing value under
        /// "0".
        /// </summary>
        public async Task<IEnumerable<DataPoint>> GetStiffnessDistributions(AnalyticsRequest request)
        {
            var exams = await _examDataSource.Get(request);
            if (exams != null)
            {
                return exams.Select(e => new {
                    e = e,
                    label = string.Format("{0}", Math.Round(e.Stiffness ?? 0, 0))
                }).Select(a => new {
                    a = a,
                    count = 1
                }).Select(a => new {
                    tick = a.a.label,
                    count = a.count}
                )
                    .GroupBy(a => a.tick)
                    .Select(g => new DataPoint
                    {
                        Label = g.Key,
                        YValue = g.Sum(i => i.count)
                    });
            }
            return Enumerable.Empty<DataPoint>();
        }

        /// <summary>
        /// Slot produced by RecentWeeks: Value is both the join key against each sample's week text
        /// and the point's label, and FirstDay becomes the point's DateValue.
        /// </summary>
        public class Week
        {
            public string Value { get; set; }

            public DateTime FirstDay { get; set; }
        }
    }
}

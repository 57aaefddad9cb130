/*
 * Tests three parts of the FibroViewLite data code: a user store loaded from a JSON file and
 * checked through IdentityService, AnalyticsService turning exams into count series, and
 * IdGenerator. The analytics test feeds its exams through an in-memory source, so the series
 * depend only on the three exams it lists. Each test builds its own objects and shares no state
 * with the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.FibroViewLite.Data;
using Xunit;

namespace Telvevan.Framework.Tests
{
    public class FibroViewLiteDataTests
    {
        /// <summary>
        /// Both Get overloads ignore the request and the date range and return Exams as it was set,
        /// or null if it was never set.
        /// </summary>
        class MemoryExamSource : IBasicExamDataSource
        {
            public IEnumerable<ExamBasic> Exams { get; set; }
            public Task<IEnumerable<ExamBasic>> Get(Request request) => Task.FromResult(Exams);
            public Task<IEnumerable<ExamBasic>> Get(DateTime from, DateTime to) => Task.FromResult(Exams);
        }

        [Fact]
        public void UsersFromJsonFileAuthenticate()
        {
            var file = Path.GetTempFileName();
            try
            {
                // Roles holds an empty entry between its commas. The assertions expect a
                // case-insensitive role check for "OPERATOR" but a case-sensitive password, which
                // is why "PW1" fails.
                File.WriteAllText(file, "[{\"ID\":\"doc\",\"Password\":\"pw1\",\"Roles\":\"admin,,operator\",\"FirstName\":\"Li\"}]");
                var identity = new IdentityService(StaticUserRepository.Load(file));

                var ok = identity.Authenticate("doc", "pw1");
                Assert.Equal(AuthenticateResult.ResultEnum.Success, ok.Result);
                Assert.True(ok.UserInfo.IsInRole("OPERATOR"));
                Assert.Equal(AuthenticateResult.ResultEnum.WrongPassword, identity.Authenticate("doc", "PW1").Result);
                Assert.Equal(AuthenticateResult.ResultEnum.UserNotFound, identity.Authenticate("nurse", "pw1").Result);
            }
            finally
            {
                File.Delete(file);
            }
            // Once the file is gone, Load must throw rather than return an empty repository.
            Assert.Throws<FileNotFoundException>(() => StaticUserRepository.Load(file));
        }

        [Fact]
        public async Task ExamCountsAndDistributionsGroupTheExams()
        {
            var today = DateTime.Now.ToString("yyyyMMdd");
            var yesterday = DateTime.Now.AddDays(-1).ToString("yyyyMMdd");
            var source = new MemoryExamSource
            {
                Exams = new[]
                {
                    new ExamBasic { Id = today + "_080000", Stiffness = 12.6, Cap = 237 },
                    new ExamBasic { Id = today + "_090000", Stiffness = 7.3, Cap = 231 },
                    new ExamBasic { Id = yesterday + "_100000", Stiffness = 0.5, Cap = null },
                }
            };
            // The three flags produce three series, read below in the order Day, CapDis,
            // StiffnessDis. With ShowDays = 2 the day series is expected to hold three points (0,
            // 1 and 2 exams), ending today.
            var request = new AnalyticsRequest { GroupBy = GroupByEnum.Day | GroupByEnum.CapDis | GroupByEnum.StiffnessDis, ShowDays = 2 };

            var series = await new AnalyticsService(source).GetExamCounts(request);

            Assert.Equal(3, series.Length);
            Assert.Equal(new double[] { 0, 1, 2 }, series[0].Select(p => p.YValue));
            Assert.Equal(DateTime.Now.Date, series[0].Last().DateValue);
            // Caps 237 and 231 share the "230" bucket, and the exam with a null Cap is counted
            // under "0".
            Assert.Equal(new[] { "230:2", "0:1" }, series[1].Select(p => p.Label + ":" + p.YValue));
            Assert.Equal(new[] { "13:1", "7.3:1", "1:1" }, series[2].Select(p => p.Label + ":" + p.YValue));
        }

        [Fact]
        public void IdsFollowingEachOtherAreUniqueAndRising()
        {
            var generator = new IdGenerator();
            var ids = Enumerable.Range(0, 1000).Select(i => generator.Get()).ToList();

            // If sorting leaves the list unchanged, 1000 calls in a row never went backwards. The
            // Distinct count then rules out repeats.
            Assert.Equal(ids.OrderBy(i => i), ids);
            Assert.Equal(ids.Count, ids.Distinct().Count());
        }
    }
}

/*
 * Console check that waits two seconds, reads Server.EndPoint from app settings or falls back to
 * localhost port 5000, queries examquery for exams with a timestamp and prints whether any came
 * back.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Threading;
using Telvevan.Core;

namespace Telvevan.FibroViewLite.ConsoleClient
{
    class Program
    {
        static void Main(string[] args)
        {
            Thread.Sleep(2000);
            var server = ConfigurationManager.AppSettings["Server.EndPoint"] ?? "http://localhost:5000";
            // TrimEnd stops a trailing slash in the setting from doubling; .Result blocks until
            // the query finishes.
            Console.WriteLine(new WebClient().Query<Core.Data.Exam>(server.TrimEnd('/') + "/examquery", exam => exam.Timestamp != null).Result.Any());
            Console.Read();
        }

        private static void Proxy_OnExamArrived(object sender, Core.Data.ExamEventArgs e)
        {
            Console.WriteLine($"{e.ExamChange?.Exam?.ExamUID} Arrived at {DateTime.Now}");
        }
    }
}

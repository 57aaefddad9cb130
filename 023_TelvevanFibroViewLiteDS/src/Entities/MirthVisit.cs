/*
 * Visit block of a MirthWorkList. Its begin, end and arrival times are nullable DateTimeOffset,
 * unlike the DateTime fields of TransfertModelWorklist.
 */
using System;

namespace Telvevan.FibroViewLite.DS.Entities
{
    public class MirthVisit
    {
        public string uid { get; set; }

        public WorklistStatus status { get; set; }

        public string doctorName { get; set; }

        public bool arrived { get; set; }

        public string comment { get; set; }

        public DateTimeOffset? timeBegin { get; set; }

        public DateTimeOffset? timeEnd { get; set; }

        public DateTimeOffset? timeArrival { get; set; }
    }
}

/*
 * A criterion that adds nothing: no SQL text in either form and no parameters. SearchCriteria
 * exposes one shared instance as its default.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telvevan.Core.Data
{
    public class NoneCriteria : ISqlCriteria
    {
        public IEnumerable<Tuple<string, object>> GetParameters()
        {
            return Enumerable.Empty<Tuple<string, object>>();
        }

        public string GetSql()
        {
            return string.Empty;
        }

        public string GetFullSql()
        {
            return GetSql();
        }
    }
}

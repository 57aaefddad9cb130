/*
 * A criteria object yields a SQL condition fragment and the name/value pairs bound to it.
 * PatientDBContext prefixes that fragment with WHERE when it is non-empty.
 */
using System;
using System.Collections.Generic;
namespace Telvevan.FibroViewLite.Data
{
    public interface ISqlCriteria
    {
        string GetSql();

        IEnumerable<Tuple<string, object>> GetParameters();
    }
}

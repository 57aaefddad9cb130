/*
 * Exposes criteria as SQL text, in part or in full, together with name and value parameter pairs.
 */
using System;
using System.Collections.Generic;

namespace Telvevan.Core.Data
{
    public interface ISqlCriteria
    {
        string GetSql();
        string GetFullSql();
        IEnumerable<Tuple<string, object>> GetParameters();
    }
}

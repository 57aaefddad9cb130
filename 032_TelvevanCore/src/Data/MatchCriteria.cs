using System;
using System.Collections.Generic;

namespace Telvevan.Core.Data
{
    /// <summary>
    /// Single column condition. GetSql uses a named parameter, while GetFullSql writes the value
    /// inline.
    /// </summary>
    public class MatchCriteria : ISqlCriteria
    {
        public MatchCriteria(string property, object value, MatchType type)
        {
            Property = property;
            MatchType = type;
            // The wildcards are added here, so "ab" is stored and passed as "%ab%".
            if (type == MatchType.StringContains)
            {
                Value = $"%{value}%";
            }
            else
            {
                Value = value;
            }
        }

        public object Value
        {
            private set;
            get;
        }

        public string Property
        {
            private set;
            get;
        }

        public MatchType MatchType
        {
            private set;
            get;
        }

        public IEnumerable<Tuple<string, object>> GetParameters()
        {
            return new[] { new Tuple<string, object>(Property, Value) };
        }

        public string GetSql()
        {
            switch (MatchType)
            {
                case MatchType.Equals:
                    // The parameter name is the lowercased property, which matches the
                    // "@"+lowercase keys built by GetParameter.
                    return $"WHERE {Property}=@{Property.ToLower()}";
                case MatchType.StringContains:
                    return $"WHERE {Property} like @{Property.ToLower()}";
                default:
                    // Only Equals and StringContains are handled.
                    throw new NotSupportedException($"MatchType {MatchType} is not support");
            }
        }

        public string GetFullSql()
        {
            // Single quotes are doubled, so O'Neil becomes O''Neil. A null value renders as ''.
            var value = Value?.ToString().Replace("'", "''");
            switch (MatchType)
            {
                case MatchType.Equals:
                    return $"WHERE {Property}='{value}'";
                case MatchType.StringContains:
                    return $"WHERE {Property} like '{value}'";
                default:
                    throw new NotSupportedException($"MatchType {MatchType} is not support");
            }
        }
    }
}

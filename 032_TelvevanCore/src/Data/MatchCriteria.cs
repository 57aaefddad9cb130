/*
 * Describes one comparison of a property with a value. GetSql renders it as a parameterized WHERE
 * clause that goes with its single parameter, and GetFullSql renders it as a WHERE clause with the
 * value inlined. Both renderers use the parameter name and the stored value set up in the
 * constructor.
 */
using System;
using System.Collections.Generic;

namespace Telvevan.Core.Data
{
    public class MatchCriteria : ISqlCriteria
    {
        public MatchCriteria(string property, object value, MatchType type)
        {
            Property = property;
            // ToLower throws on a null property.
            ParameterName = property.ToLower();
            MatchType = type;
            if (type == MatchType.StringContains)
            {
                // Wraps the value for a LIKE search: ann is stored as %ann%, and a null value
                // becomes %%.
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

        /// <summary>
        /// The property's name in lower case; a logic criteria numbers it when its chain matches the
        /// property again, so each match has a parameter of its own.
        /// </summary>
        internal string ParameterName
        {
            set;
            get;
        }

        public IEnumerable<Tuple<string, object>> GetParameters()
        {
            return new[] { new Tuple<string, object>(ParameterName, Value) };
        }

        public string GetSql()
        {
            // Only Equals and StringContains produce SQL; any other match type throws
            // NotSupportedException.
            switch (MatchType)
            {
                case MatchType.Equals:
                    return $"WHERE {Property}=@{ParameterName}";
                case MatchType.StringContains:
                    return $"WHERE {Property} like @{ParameterName}";
                default:
                    throw new NotSupportedException($"MatchType {MatchType} is not support");
            }
        }

        public string GetFullSql()
        {
            // Single quotes are doubled, so O'Hara renders as 'O''Hara'; a null value renders as
            // an empty string literal.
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

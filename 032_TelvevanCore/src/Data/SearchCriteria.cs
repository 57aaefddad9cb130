/*
 * Factory and extension methods that build criterion trees. Match makes a leaf, And and Or wrap
 * lists in AndCriteria or OrCriteria, and GetParameter turns a tree's parameters into a dynamic
 * object keyed for named SQL parameters.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace Telvevan.Core.Data
{
    public static class SearchCriteria
    {
        private static NoneCriteria _default = new NoneCriteria();
        public static ISqlCriteria Default { get { return _default; } }

        public static ISqlCriteria Match(string property, object value, MatchType type)
        {
            return new MatchCriteria(property, value, type);
        }

        public static ISqlCriteria And(params ISqlCriteria[] criterias)
        {
            return new AndCriteria(criterias);
        }

        public static ISqlCriteria And(this ISqlCriteria criteria, params ISqlCriteria[] criterias)
        {
            // Union drops duplicates and puts the receiver last, so a.And(b, c) joins b, then c,
            // then a.
            return new AndCriteria(criterias.Union(new[] { criteria }));
        }

        public static ISqlCriteria AndMatch(this ISqlCriteria criteria, string property, object value, MatchType type)
        {
            return new AndCriteria(new[] { criteria, new MatchCriteria(property, value, type) });
        }

        public static ISqlCriteria Or(params ISqlCriteria[] criterias)
        {
            return new OrCriteria(criterias);
        }

        public static ISqlCriteria OrMatch(this ISqlCriteria criteria, string property, object value, MatchType type)
        {
            return new OrCriteria(new[] { criteria, new MatchCriteria(property, value, type) });
        }

        public static object GetParameter(this ISqlCriteria criteria)
        {
            IDictionary<string, object> expando = new ExpandoObject();

            var parameters = criteria.GetParameters();
            foreach (var parameter in parameters)
            {
                // Keys are "@" plus the lowercased name, so ("Status", 1) becomes @status = 1. A
                // repeated name, or two names that differ only in case, make Add throw.
                expando.Add("@" + parameter.Item1.ToLower(), parameter.Item2);
            }
            return expando;
        }
    }
}

/*
 * Combines two or more SQL criteria into one logic operation whose SQL text subclasses supply. The
 * constructor walks every match criteria in the chain, nested logic criteria included, and renames
 * repeated parameter names. GetParameters then gathers each non-none item's parameters in item
 * order, so they line up with those names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telvevan.Core.Data
{
    public abstract class LogicCriteria : ISqlCriteria
    {
        private IEnumerable<ISqlCriteria> _items;

        public LogicCriteria(IEnumerable<ISqlCriteria> items)
        {
            _items = items?? throw new ArgumentNullException("items");
            // Count enumerates the sequence; one item or none throws.
            if (_items.Count() < 2)
            {
                throw new ArgumentException("at lest two items to support logic opeartion.");
            }
            // A property matched again in the chain gets a numbered parameter: @firstname, @firstname2.
            var names = new HashSet<string>();
            foreach (var match in GetMatches())
            {
                // Example: two matches on FirstName; the first adds firstname, the second fails to
                // add, is renamed firstname2 and is then added.
                for (var n = 2; !names.Add(match.ParameterName); n++)
                    match.ParameterName = match.Property.ToLower() + n;
            }
        }
        public abstract string GetSql();

        public abstract string GetFullSql();

        public IEnumerable<Tuple<string, object>> GetParameters()
        {
            var validCriterias = GetValidCriterias();
            foreach (var criteria in validCriterias)
            {
                var parameters = criteria.GetParameters();
                foreach (var parameter in parameters)
                {
                    yield return parameter;
                }
            }
        }

        protected IEnumerable<ISqlCriteria> GetValidCriterias()
        {
            // The check is on the exact type, so a subclass of NoneCriteria still counts as valid.
            return _items.Where(item => item.GetType() != typeof(NoneCriteria));
        }

        private IEnumerable<MatchCriteria> GetMatches()
        {
            return _items.SelectMany(item => item is LogicCriteria logic ? logic.GetMatches() : item is MatchCriteria match ? new[] { match } : Enumerable.Empty<MatchCriteria>());
        }
    }
}

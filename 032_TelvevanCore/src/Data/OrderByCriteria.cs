/*
 * Wraps another criterion and appends an ORDER BY on one field, ascending or descending, to both
 * SQL forms, passing the inner parameters through unchanged.
 */
using System;
using System.Collections.Generic;

namespace Telvevan.Core.Data
{
    public class OrderByCriteria : ISqlCriteria
    {
        private ISqlCriteria _criteria;
        private OrderByType _orderby;
        private string _orderByField;
        public OrderByCriteria(ISqlCriteria criteria, string orderByField, OrderByType orderbyType)
        {
            _criteria = criteria;
            _orderby = orderbyType;
            _orderByField = orderByField;
        }

        public static ISqlCriteria Desc(ISqlCriteria criteria, string field)
        {
            return new OrderByCriteria(criteria, field, OrderByType.DESC);
        }

        public static ISqlCriteria Asc(ISqlCriteria criteria, string field)
        {
            return new OrderByCriteria(criteria, field, OrderByType.ASC);
        }

        public string GetSql()
        {
            // The field is placed into the SQL text as given, not as a parameter, and the
            // direction is the enum member name. For example, Desc(c, "Id") yields c's SQL plus "
            // ORDER BY Id DESC".
            return _criteria.GetSql() + $" ORDER BY {_orderByField} {_orderby.ToString()}";
        }

        public string GetFullSql()
        {
            return _criteria.GetFullSql() + $" ORDER BY {_orderByField} {_orderby.ToString()}";
        }

        public IEnumerable<Tuple<string, object>> GetParameters()
        {
            return _criteria.GetParameters();
        }
    }
}

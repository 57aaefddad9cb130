/*
 * Builds SQL WHERE fragments from small composable criteria objects. Each ISqlCriteria gives its
 * SQL text and its named parameters. MatchCriteria is the leaf, And and Or wrap two or more
 * children in parentheses, and NoneCriteria stands for "no filter". Property names go into the SQL
 * text as given, while values travel only as parameters. GetParameter turns the collected pairs
 * into an ExpandoObject that Dapper accepts.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text;

namespace Telvevan.FibroViewLite.Data
{
    /// <summary>
    /// sql 搜索条件
    /// </summary>
    public interface ISqlCriteria
    {
        /// <summary>
        /// 得到sql命令条件参数（不包括带有‘@’ 符号）
        /// </summary>
        /// <returns>e.g. (parameterName,matchValue)</returns>
        IEnumerable<Tuple<string, object>> GetParameters();
        /// <summary>
        /// 得到sql条件
        /// </summary>
        /// <returns></returns>
        string GetSql();
    }

    /// <summary>
    /// Always true and has no parameters, so it can be placed anywhere in a WHERE clause.
    /// </summary>
    public class NoneCriteria : ISqlCriteria
    {
        public IEnumerable<Tuple<string, object>> GetParameters()
        {
            return Enumerable.Empty<Tuple<string, object>>();
        }

        public string GetSql()
        {
            return "1=1";
        }
    }
    /// <summary>
    /// 搜索条件助手
    /// </summary>
    public static class SearchCriteria
    {
        /// <summary>
        /// A single shared instance is enough because NoneCriteria holds no state.
        /// </summary>
        private static NoneCriteria _default = new NoneCriteria();
        /// <summary>
        /// 默认搜索条件，对任何属性的搜索都返回true
        /// </summary>
        public static ISqlCriteria Default
        {
            get { return _default; }
        }

        /// <summary>
        /// 生成匹配条件
        /// </summary>
        /// <param name="property">属性名称</param>
        /// <param name="value">值</param>
        /// <returns></returns>
        public static ISqlCriteria Match(string property, object value, MatchType type)
        {
            return new MatchCriteria(property, value, type);
        }

        public static ISqlCriteria And(params ISqlCriteria[] criterias)
        {
            return new AndCriteria(criterias);
        }

        /// <summary>
        /// Union puts the extra criteria first and the receiver last, so a.And(b, c) gives "(b AND
        /// c AND a)". Union also drops repeated instances, so a.And(a) leaves one item and the
        /// constructor throws.
        /// </summary>
        public static ISqlCriteria And(this ISqlCriteria criteria, params ISqlCriteria[] criterias)
        {
            return new AndCriteria(criterias.Union(new ISqlCriteria[] { criteria }));
        }

        public static ISqlCriteria AndMatch(this ISqlCriteria criteria, string property, object value, MatchType type)
        {
            return new AndCriteria(new ISqlCriteria[] { criteria, new MatchCriteria(property, value, type) });
        }

        public static ISqlCriteria OrMatch(this ISqlCriteria criteria, string property, object value, MatchType type)
        {
            return new OrCriteria(new ISqlCriteria[] { criteria, new MatchCriteria(property, value, type) });
        }


        /// <summary>
        /// 如果用Dapper，且需要set sql中包含@params项时请用此方法
        /// </summary>
        public static object GetParameter(this ISqlCriteria criteria)
        {
            IDictionary<string, object> dic = new ExpandoObject();

            foreach (var item in criteria.GetParameters())
            {
                dic.Add("@" + item.Item1.ToLower(), item.Item2);
            }

            return dic;
        }
    }

    public class MatchCriteria : ISqlCriteria
    {
        /// <summary>
        /// This static counter is shared by all instances and incremented with Interlocked, so two
        /// matches on "Name" become distinct parameters such as "name_7" and "name_8", even across
        /// threads.
        /// </summary>
        private static int _sequence;
        private readonly string _parameterName;

        public MatchCriteria(string property, object value, MatchType type)
        {
            this.Property = property;
            _parameterName = property.ToLower() + "_" + System.Threading.Interlocked.Increment(ref _sequence);

            this.MatchType = type;
            if (type == MatchType.StringContains)
            {
                // The value is wrapped in % for LIKE. Any % or _ already inside it still act as
                // wildcards, and a null value gives "%%".
                this.Value = string.Format("%{0}%", value);
            }
            else
            {
                this.Value = value;
            }
        }

        public object Value { get; private set; }
        public string Property { get; private set; }

        public MatchType MatchType { get; private set; }

        public IEnumerable<Tuple<string, object>> GetParameters()
        {
            return new Tuple<string, object>[] { new Tuple<string, object>(_parameterName, Value) };
        }

        public string GetSql()
        {
            switch (this.MatchType)
            {
                case MatchType.Equals:
                    return string.Format("{0}=@{1}", this.Property, _parameterName);                
                case MatchType.StringContains:
                    return string.Format("{0} like @{1}", this.Property, _parameterName);
                default:
                    throw new NotSupportedException(string.Format("MatchType {0} is not support", this.MatchType));
            }
        }
    }

    public class AndCriteria : ISqlCriteria
    {
        IEnumerable<ISqlCriteria> _items;

        /// <summary>
        /// Fewer than two items throws. The count enumerates the sequence once here, and it is
        /// enumerated again for every GetSql and GetParameters call.
        /// </summary>
        public AndCriteria(IEnumerable<ISqlCriteria> items)
        {
            _items = items ?? throw new ArgumentNullException(nameof(items));

            if (_items.Count() < 2)
            {
                throw new ArgumentException("at lest two items to support and opeartion");
            }
        }

        /// <summary>
        /// Yields every child's parameters in child order, which is the same order used in the SQL
        /// text.
        /// </summary>
        public IEnumerable<Tuple<string, object>> GetParameters()
        {
            foreach (var item in _items)
            {
                foreach (var pr in item.GetParameters())
                {
                    yield return pr;
                }
            }
        }

        public string GetSql()
        {
            var sb = new StringBuilder();
            sb.Append('(');
            int lst = 0;
            foreach (var item in _items)
            {
                var sql = item.GetSql();

                sb.Append(sql);
                sb.Append(" AND ");
                // After each append, lst points at the start of the trailing " AND ". For items A
                // and B the text "(A AND B AND " loses that last separator and becomes "(A AND
                // B)".
                lst = sb.Length - 5;
            }
            sb.Remove(lst, 5);
            sb.Append(')');

            return sb.ToString();
        }
    }

    public class OrCriteria : ISqlCriteria
    {
        IEnumerable<ISqlCriteria> _items;

        /// <summary>
        /// Fewer than two items throws, the same rule as AndCriteria.
        /// </summary>
        public OrCriteria(IEnumerable<ISqlCriteria> items)
        {
            _items = items ?? throw new ArgumentNullException(nameof(items));

            if (_items.Count() < 2)
            {
                throw new ArgumentException("at lest two items to support and opeartion");
            }
        }

        public IEnumerable<Tuple<string, object>> GetParameters()
        {
            foreach (var item in _items)
            {
                foreach (var pr in item.GetParameters())
                {
                    yield return pr;
                }
            }
        }

        public string GetSql()
        {
            var sb = new StringBuilder();
            sb.Append('(');
            int lst = 0;
            foreach (var item in _items)
            {
                var sql = item.GetSql();

                sb.Append(sql);
                sb.Append(" OR ");
                // Works the same way as AndCriteria.GetSql with the 4-character " OR ", so A and B
                // give "(A OR B)".
                lst = sb.Length - 4;
            }
            sb.Remove(lst, 4);
            sb.Append(')');

            return sb.ToString();
        }
    }
}

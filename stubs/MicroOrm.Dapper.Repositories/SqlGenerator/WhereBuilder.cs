// Stand-in for the MicroOrm.Dapper.Repositories package (not served): a lambda predicate turned into a
// WHERE clause with named parameters. It reads &&, ||, !, == != < <= > >= between a column and a
// value (null gives IS NULL / IS NOT NULL) or two columns, bool columns, HasValue, string
// Contains/StartsWith/EndsWith (LIKE), collection Contains (IN), string.IsNullOrEmpty and Equals;
// every part that does not read the entity (captured variables, method calls on them) is evaluated
// to a parameter value.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace MicroOrm.Dapper.Repositories.SqlGenerator
{
    internal sealed class WhereBuilder<TEntity> where TEntity : class
    {
        private readonly SqlGenerator<TEntity> _generator;
        private readonly IDictionary<string, object> _parameters;
        private ParameterExpression _entity;

        public WhereBuilder(SqlGenerator<TEntity> generator, IDictionary<string, object> parameters)
        {
            _generator = generator;
            _parameters = parameters;
        }

        public string Translate(Expression<Func<TEntity, bool>> predicate)
        {
            _entity = predicate.Parameters[0];
            return Condition(predicate.Body);
        }

        private string Condition(Expression e)
        {
            e = StripConvert(e);
            switch (e.NodeType)
            {
                case ExpressionType.AndAlso:
                case ExpressionType.And:
                    var and = (BinaryExpression)e;
                    return "(" + Condition(and.Left) + " AND " + Condition(and.Right) + ")";
                case ExpressionType.OrElse:
                case ExpressionType.Or:
                    var or = (BinaryExpression)e;
                    return "(" + Condition(or.Left) + " OR " + Condition(or.Right) + ")";
                case ExpressionType.Not:
                    return "NOT (" + Condition(((UnaryExpression)e).Operand) + ")";
                case ExpressionType.Equal:
                case ExpressionType.NotEqual:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                    var binary = (BinaryExpression)e;
                    return Comparison(e.NodeType, binary.Left, binary.Right);
            }
            if (!UsesEntity(e))
                return true.Equals(Evaluate(e)) ? "1 = 1" : "1 = 0";
            if (e is MemberExpression member)
            {
                if (member.Member.Name == "HasValue" && TryColumn(member.Expression, out var nullable))
                    return nullable.Column + " IS NOT NULL";
                if (TryColumn(member, out var column))
                    return column.Column + " = " + AddParameter(column.Name, true);
            }
            if (e is MethodCallExpression call)
                return MethodCall(call);
            throw new NotSupportedException($"'{e}' cannot be turned into SQL.");
        }

        private string Comparison(ExpressionType type, Expression left, Expression right)
        {
            if (!TryColumn(left, out var column) && TryColumn(right, out column))
            {
                var swapped = left;
                left = right;
                right = swapped;
                type = type == ExpressionType.LessThan ? ExpressionType.GreaterThan
                    : type == ExpressionType.GreaterThan ? ExpressionType.LessThan
                    : type == ExpressionType.LessThanOrEqual ? ExpressionType.GreaterThanOrEqual
                    : type == ExpressionType.GreaterThanOrEqual ? ExpressionType.LessThanOrEqual
                    : type;
            }
            if (column == null)
                throw new NotSupportedException($"'{left}' and '{right}': one side must be a column of {typeof(TEntity).Name}.");
            string op = type == ExpressionType.Equal ? "=" : type == ExpressionType.NotEqual ? "<>"
                : type == ExpressionType.LessThan ? "<" : type == ExpressionType.LessThanOrEqual ? "<="
                : type == ExpressionType.GreaterThan ? ">" : ">=";
            if (TryColumn(right, out var other))
                return column.Column + " " + op + " " + other.Column;
            var value = Evaluate(right);
            if (value == null && type == ExpressionType.Equal)
                return column.Column + " IS NULL";
            if (value == null && type == ExpressionType.NotEqual)
                return column.Column + " IS NOT NULL";
            return column.Column + " " + op + " " + AddParameter(column.Name, value);
        }

        private string MethodCall(MethodCallExpression call)
        {
            ColumnRef column;
            if (call.Method.DeclaringType == typeof(string) && call.Object != null && call.Arguments.Count >= 1 && TryColumn(call.Object, out column))
            {
                var text = Evaluate(call.Arguments[0]) as string;
                switch (call.Method.Name)
                {
                    case "Contains":
                        return column.Column + " LIKE " + AddParameter(column.Name, "%" + text + "%");
                    case "StartsWith":
                        return column.Column + " LIKE " + AddParameter(column.Name, text + "%");
                    case "EndsWith":
                        return column.Column + " LIKE " + AddParameter(column.Name, "%" + text);
                    case "Equals":
                        return text == null ? column.Column + " IS NULL" : column.Column + " = " + AddParameter(column.Name, text);
                }
            }
            if (call.Method.Name == "IsNullOrEmpty" && call.Method.DeclaringType == typeof(string) && TryColumn(call.Arguments[0], out column))
                return "(" + column.Column + " IS NULL OR " + column.Column + " = '')";
            if (call.Method.Name == "Equals" && call.Object != null && call.Arguments.Count == 1 && TryColumn(call.Object, out column))
                return Comparison(ExpressionType.Equal, call.Object, call.Arguments[0]);
            if (call.Method.Name == "Contains")
            {
                // list.Contains(e.Column) or Enumerable.Contains(list, e.Column)
                var source = call.Object ?? call.Arguments[0];
                var item = call.Object != null ? call.Arguments[0] : call.Arguments[1];
                if (TryColumn(item, out column) && !UsesEntity(source) && Evaluate(source) is IEnumerable values && !(values is string))
                {
                    var list = values.Cast<object>().ToList();
                    return list.Count == 0 ? "1 = 0" : column.Column + " IN " + AddParameter(column.Name, list);
                }
            }
            throw new NotSupportedException($"'{call}' cannot be turned into SQL.");
        }

        private sealed class ColumnRef
        {
            public string Column;
            public string Name;
        }

        private bool TryColumn(Expression e, out ColumnRef column)
        {
            column = null;
            e = StripConvert(e);
            if (!(e is MemberExpression member))
                return false;
            // e.Nullable.Value reads the column itself.
            if (member.Member.Name == "Value" && member.Expression != null && Nullable.GetUnderlyingType(member.Expression.Type) != null)
                return TryColumn(member.Expression, out column);
            if (StripConvert(member.Expression) != _entity || !(member.Member is PropertyInfo property))
                return false;
            var sqlProperty = _generator.SqlProperties.FirstOrDefault(p => p.PropertyName == property.Name)
                ?? throw new NotSupportedException($"{typeof(TEntity).Name}.{property.Name} is not a column.");
            column = new ColumnRef { Column = _generator.Column(sqlProperty), Name = sqlProperty.PropertyName };
            return true;
        }

        private string AddParameter(string name, object value)
        {
            var parameter = name + "_p" + _parameters.Count;
            _parameters[parameter] = value;
            return "@" + parameter;
        }

        private static Expression StripConvert(Expression e)
        {
            while (e is UnaryExpression unary && (unary.NodeType == ExpressionType.Convert || unary.NodeType == ExpressionType.ConvertChecked || unary.NodeType == ExpressionType.Quote))
                e = unary.Operand;
            return e;
        }

        private bool UsesEntity(Expression e)
        {
            var finder = new ParameterFinder();
            finder.Visit(e);
            return finder.Found;
        }

        private object Evaluate(Expression e)
        {
            if (UsesEntity(e))
                throw new NotSupportedException($"'{e}' reads the entity where a value is expected.");
            if (e is ConstantExpression constant)
                return constant.Value;
            return Expression.Lambda(e).Compile().DynamicInvoke();
        }

        private sealed class ParameterFinder : ExpressionVisitor
        {
            public bool Found;

            protected override Expression VisitParameter(ParameterExpression node)
            {
                Found = true;
                return node;
            }
        }
    }
}

/*
 * Holds the shared query helpers. QueryCollection turns a list of Query filters into one predicate
 * expression over any class T: it matches each filter to a readable property, converts the filter
 * values to that property's type, builds a comparison, and joins all comparisons with either
 * OrElse or AndAlso. EnumHelper returns the Description attribute of an enum member, and the
 * Query.Operators members carry such labels. EModel is a plain holder of integer properties.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Reflection;

namespace Telvevan.FSConnect.DataManagement.Common
{
    public class EModel
    {
        public int F0 { get; set; }
        public int F1F2 { get; set; }
        public int F2F3 { get; set; }
        public int F3F4 { get; set; }
        public int F4F5 { get; set; }
        public int F5F6 { get; set; }
        public int F6 { get; set; }
    }

    public static class EnumHelper
    {
        /// <summary>
        /// Finds the enum field whose name matches value.ToString() and returns its Description
        /// text, or the plain member name when there is no attribute; for example
        /// Query.Operators.GreaterThan gives "&gt;".
        /// </summary>
        public static string GetEnumDescription(Enum value)
        {
            var fi = value.GetType().GetField(value.ToString());
            var attribute = 
                (System.ComponentModel.DescriptionAttribute)Attribute.GetCustomAttribute(fi, 
                    typeof(System.ComponentModel.DescriptionAttribute));
            return attribute != null ? attribute.Description : value.ToString();
        }
    }

    public class QueryCollection : Collection<Query>
    {
        /// <summary>
        /// Returns null when no filter produces a term. It also rewrites each non-null item.Value
        /// in place to the property's type, so the collection's items change after the call. Any
        /// condition other than AndAlso, including null, joins the terms with OrElse.
        /// </summary>
        public Expression<Func<T, bool>> AsExpression<T>(Query.Condition? condition = Query.Condition.OrElse) where T : class
        {
            var type = typeof(T);
            var typeInfo = type.GetTypeInfo();
            // All terms use this one parameter, so they can sit in the same lambda.
            var parameter = Expression.Parameter(type, "m");
            Expression body = null;
            // The first term is returned unchanged, and later terms are joined on from the left;
            // with terms A, B and C under AndAlso the body becomes ((A && B) && C).
            Func<Expression, Expression, Expression> combineExpression = (exp1, exp2) =>
            {
                if (exp1 == null) return exp2;
                return condition == Query.Condition.AndAlso ? Expression.AndAlso(exp1, exp2) : Expression.OrElse(exp1, exp2);
            };
            foreach (var item in this)
            {
                // The property is looked up by its exact name, and a filter whose name matches no
                // readable property is skipped without error.
                var property = typeInfo.GetProperty(item.Name);
                if (property == null || !property.CanRead) continue;
                // Non-Range filters need a Value, and Range filters need at least one bound;
                // filters that fail these tests add nothing.
                if (item.Operator != Query.Operators.Range && item.Value == null) continue;
                if (item.Operator == Query.Operators.Range && item.ValueMin == null && item.ValueMax == null) continue;
                // For a nullable property the target is the underlying type; for an int? property,
                // the string "5" becomes the int 5 here and is then widened to int? by
                // Expression.Convert below.
                var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                if (item.Value != null) item.Value = Convert.ChangeType(item.Value, propertyType);
                // The value goes into the tree as a read of item.Value through a closure, not as a
                // constant, so the predicate reads whatever item.Value holds when it runs.
                Expression<Func<object>> getValueExpression = () => item.Value;
                switch (item.Operator)
                {
                    case Query.Operators.Equal:
                        // The value is converted to the declared property type, nullable wrapper
                        // included, so both sides of the comparison have the same type.
                        body = combineExpression(body, Expression.Equal(Expression.Property(parameter, item.Name), Expression.Convert(getValueExpression.Body, property.PropertyType)));
                        break;
                    case Query.Operators.GreaterThan:
                        body = combineExpression(body, Expression.GreaterThan(Expression.Property(parameter, item.Name), Expression.Convert(getValueExpression.Body, property.PropertyType)));
                        break;
                    case Query.Operators.GreaterThanOrEqual:
                        body = combineExpression(body, Expression.GreaterThanOrEqual(Expression.Property(parameter, item.Name), Expression.Convert(getValueExpression.Body, property.PropertyType)));
                        break;
                    case Query.Operators.LessThan:
                        body = combineExpression(body, Expression.LessThan(Expression.Property(parameter, item.Name), Expression.Convert(getValueExpression.Body, property.PropertyType)));
                        break;
                    case Query.Operators.LessThanOrEqual:
                        body = combineExpression(body, Expression.LessThanOrEqual(Expression.Property(parameter, item.Name), Expression.Convert(getValueExpression.Body, property.PropertyType)));
                        break;
                    case Query.Operators.Contains:
                        {
                            // Contains, StartWith and EndWidth call string.IsNullOrEmpty on the
                            // property, so they need a string property. Null or empty property
                            // values never match, and they never reach the Contains call.
                            var notNull = Expression.Not(Expression.Call(typeof(string), nameof(string.IsNullOrEmpty), null, Expression.Property(parameter, item.Name)));
                            var contains = Expression.Call(Expression.Property(parameter, item.Name), nameof(string.Contains), null, Expression.Convert(getValueExpression.Body, property.PropertyType));
                            body = combineExpression(body, Expression.AndAlso(notNull, contains));
                        }
                        break;
                    case Query.Operators.StartWith:
                        {
                            var notNull = Expression.Not(Expression.Call(typeof(string), nameof(string.IsNullOrEmpty), null, Expression.Property(parameter, item.Name)));
                            var startsWith = Expression.Call(Expression.Property(parameter, item.Name), nameof(string.StartsWith), null, Expression.Convert(getValueExpression.Body, property.PropertyType));
                            body = combineExpression(body, Expression.AndAlso(notNull, startsWith));
                        }
                        break;
                    case Query.Operators.EndWidth:
                        {
                            var notNull = Expression.Not(Expression.Call(typeof(string), nameof(string.IsNullOrEmpty), null, Expression.Property(parameter, item.Name)));
                            var endsWith = Expression.Call(Expression.Property(parameter, item.Name), nameof(string.EndsWith), null, Expression.Convert(getValueExpression.Body, property.PropertyType));
                            body = combineExpression(body, Expression.AndAlso(notNull, endsWith));
                        }
                        break;
                    // Both bounds are inclusive; min 10 and max 20 give m.P >= 10 && m.P <= 20,
                    // and only a min gives m.P >= 10 alone.
                    case Query.Operators.Range:
                        Expression minExpression = null;
                        Expression maxExpression = null;
                        if (item.ValueMin != null)
                        {
                            // Unlike Value, the converted bounds are kept in locals and not
                            // written back to the item.
                            var minValue = Convert.ChangeType(item.ValueMin, propertyType);
                            // The converted minimum is captured as a local here, so later changes
                            // to item.ValueMin do not affect the built predicate.
                            Expression<Func<object>> getMinValueExpression = () => minValue;
                            minExpression = Expression.GreaterThanOrEqual(Expression.Property(parameter, item.Name), Expression.Convert(getMinValueExpression.Body, property.PropertyType));
                        }
                        if (item.ValueMax != null)
                        {
                            var maxValue = Convert.ChangeType(item.ValueMax, propertyType);
                            Expression<Func<object>> getMaxValueExpression = () => maxValue;
                            maxExpression = Expression.LessThanOrEqual(Expression.Property(parameter, item.Name), Expression.Convert(getMaxValueExpression.Body, property.PropertyType));
                        }
                        if (minExpression != null && maxExpression != null) body = combineExpression(body, Expression.AndAlso(minExpression, maxExpression));
                        else if (minExpression != null) body = combineExpression(body, minExpression);
                        else if (maxExpression != null) body = combineExpression(body, maxExpression);
                        break;
                    // None, and any other value with no case, adds no term.
                    default:
                        break;
                }
            }
            // Callers must handle null, which means no usable filter.
            if (body == null) return null;
            return Expression.Lambda<Func<T, bool>>(body, parameter);
        }
    }

    /// <summary>
    /// One filter: Name must match a property of the target type, Value serves the single-value
    /// operators, and ValueMin and ValueMax serve Range.
    /// </summary>
    public class Query
    {
        public enum Operators
        {
            /// <summary>
            /// The Description text is what EnumHelper.GetEnumDescription returns for each
            /// operator.
            /// </summary>
            [System.ComponentModel.Description("无"), System.ComponentModel.Browsable(false)] None,
            [System.ComponentModel.Description("=")] Equal,
            [System.ComponentModel.Description(">")] GreaterThan,
            [System.ComponentModel.Description(">=")] GreaterThanOrEqual,
            [System.ComponentModel.Description("<")] LessThan,
            [System.ComponentModel.Description("<=")] LessThanOrEqual,
            [System.ComponentModel.Description("包含")] Contains,
            [System.ComponentModel.Description("开始于")] StartWith,
            [System.ComponentModel.Description("结束于")] EndWidth,
            [System.ComponentModel.Browsable(false), System.ComponentModel.Description("范围内")] Range
        }
        /// <summary>
        /// Only AndAlso is tested in AsExpression; every other value ends up as OrElse.
        /// </summary>
        public enum Condition
        {
            OrElse = 1,
            AndAlso = 2,
        }

        public string Name { get; set; }
        public Operators Operator { get; set; }
        public object Value { get; set; }
        public object ValueMin { get; set; }
        public object ValueMax { get; set; }
    }
}

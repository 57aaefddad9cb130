/*
 * Checks whether a predicate's text mentions a selected member's name. Because this is a substring
 * test, x.UserId counts for Id, and the selector must be a plain member access.
 */
using System;
using System.Linq.Expressions;

namespace Telvevan.Core
{
    public static class ExpressionExtensions
    {
        public static bool HasFilter<T, TValue>(this Expression<Func<T, bool>> expression, Expression<Func<T, TValue>> propertySelector)
        {
            var propertyName = ((MemberExpression)propertySelector.Body).Member.Name;

            return expression.ToString().Contains(propertyName);
        }
    }
}

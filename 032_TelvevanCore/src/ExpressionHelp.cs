using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Telvevan.Core
{
    /// <summary>
    /// Expression<Func<T,bool>> 表达式拓展
    /// </summary>
    public static class ExpressionHelp
    {
        /// <summary>
        /// 拼接两个lamada表达式
        /// 格式：￥a.column1>0 && ￥a.column2<=0
        /// </summary>
        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> expr1, Expression<Func<T, bool>> expr2)
        {
            // If either side is null the other side is returned unchanged, so a filter can be
            // built up starting from null. If both are null the result is null.
            if (expr1 == null)
            {
                return expr2;
            }

            if (expr2 == null)
            {
                return expr1;
            }

            // Both bodies are rewritten to use one shared parameter. Without this, the combined
            // lambda would refer to parameters that are not in scope. Expression.And and
            // Expression.Or on bool operands evaluate both sides and do not short-circuit.
            var rightVar = Expression.Parameter(typeof(T), "c");
            // The visitor replaces every parameter it meets, except parameters of lambdas
            // nested inside the bodies.
            var newExprVisitor = new NewExpressionVisitor(rightVar);
            var left = newExprVisitor.Replace(expr1.Body);
            var right = newExprVisitor.Replace(expr2.Body);
            // Merge the parts of the two lambda expressions together.
            var body = Expression.And(left, right);
            // Rebuild the lambda expression.
            return Expression.Lambda<Func<T, bool>>(body, rightVar);
        }

        /// <summary>
        /// 拼接两个lamada表达式
        ///  格式：￥a.column1>0 || ￥a.column2<=0
        /// </summary>
        public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> expr1, Expression<Func<T, bool>> expr2)
        {
            if (expr1 == null)
            {
                return expr2;
            }

            if (expr2 == null)
            {
                return expr1;
            }

            var rightVar = Expression.Parameter(typeof(T), "c");
            var newExprVisitor = new NewExpressionVisitor(rightVar);
            var left = newExprVisitor.Replace(expr1.Body);
            var right = newExprVisitor.Replace(expr2.Body);
            // Merge the parts of the two lambda expressions together.
            var body = Expression.Or(left, right);
            // Rebuild the lambda expression.
            return Expression.Lambda<Func<T, bool>>(body, rightVar);
        }

        /// <summary>
        /// 对表达式进行取反
        /// </summary>
        public static Expression<Func<T, bool>> Not<T>(this Expression<Func<T, bool>> expr)
        {
            // Unlike And and Or, there is no other side to fall back to, so null stays null.
            if (expr == null)
            {
                return null;
            }

            // A single body keeps its own parameter, so no rewriting is needed.
            var param = expr.Parameters[0];
            var body = Expression.Not(expr.Body);
            return Expression.Lambda<Func<T, bool>>(body, param);
        }
    }

    /// <summary>
    /// Swaps every parameter reference for the given one, whatever its name or type,
    /// except parameters declared by lambdas nested inside the visited expression.
    /// </summary>
    internal class NewExpressionVisitor : ExpressionVisitor
    {
        public ParameterExpression _NewParameter { get; private set; }

        private readonly HashSet<ParameterExpression> _innerParameters = new HashSet<ParameterExpression>();

        public NewExpressionVisitor(ParameterExpression param)
        {
            _NewParameter = param;
        }

        public Expression Replace(Expression exp)
        {
            return this.Visit(exp);
        }

        protected override Expression VisitLambda<TDelegate>(Expression<TDelegate> node)
        {
            foreach (var p in node.Parameters)
            {
                _innerParameters.Add(p);
            }
            return base.VisitLambda(node);
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            return _innerParameters.Contains(node) ? node : _NewParameter;
        }
    }
}

// Stand-in for the Serialize.Linq package (not served): Expression.ToExpressionNode(). Every part of
// the expression that does not depend on a lambda parameter (captured variables, their members,
// method calls on them) is evaluated first and carried as a constant, so the receiver needs none of
// the sender's closures.
using System.Linq;
using System.Linq.Expressions;
using Serialize.Linq.Nodes;

namespace Serialize.Linq.Extensions
{
    public static class ExpressionExtensions
    {
        public static ExpressionNode ToExpressionNode(this Expression expression)
        {
            return ExpressionNode.Create(new ClosureEvaluator().Visit(expression));
        }

        private sealed class ClosureEvaluator : ExpressionVisitor
        {
            public override Expression Visit(Expression node)
            {
                if (node == null || node is ConstantExpression || node is LambdaExpression || node.NodeType == ExpressionType.Quote)
                    return base.Visit(node);
                if (ConstantValues.IsSupported(node.Type) && !ParameterFinder.Uses(node))
                {
                    var value = Expression.Lambda(node).Compile().DynamicInvoke();
                    return Expression.Constant(value, node.Type);
                }
                return base.Visit(node);
            }
        }

        private sealed class ParameterFinder : ExpressionVisitor
        {
            private bool _found;

            public static bool Uses(Expression expression)
            {
                var finder = new ParameterFinder();
                finder.Visit(expression);
                return finder._found;
            }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                _found = true;
                return node;
            }
        }
    }
}

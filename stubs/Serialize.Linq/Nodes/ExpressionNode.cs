// Stand-in for the Serialize.Linq package (not served): the base of the node graph that stands for an
// expression tree. Nodes are plain classes, so Newtonsoft.Json (TypeNameHandling.Objects, as the
// callers set it) carries them; ToExpression rebuilds the expression.
using System;
using System.Linq.Expressions;

namespace Serialize.Linq.Nodes
{
    public abstract class ExpressionNode
    {
        public ExpressionType NodeType { get; set; }

        public TypeNode Type { get; set; }

        public abstract Expression ToExpression(ExpressionContext context);

        public Expression ToExpression()
        {
            return ToExpression(new ExpressionContext());
        }

        public Expression<TDelegate> ToExpression<TDelegate>()
        {
            var expression = ToExpression();
            if (expression is Expression<TDelegate> typed)
                return typed;
            if (expression is LambdaExpression lambda)
                return Expression.Lambda<TDelegate>(lambda.Body, lambda.Parameters);
            throw new InvalidOperationException($"The node is a {expression.NodeType} expression, not a lambda.");
        }

        public Expression<Func<TEntity, bool>> ToBooleanExpression<TEntity>()
        {
            return ToExpression<Func<TEntity, bool>>();
        }

        public override string ToString()
        {
            return ToExpression().ToString();
        }

        internal static ExpressionNode Create(Expression expression)
        {
            if (expression == null)
                return null;
            switch (expression)
            {
                case LambdaExpression lambda:
                    return new LambdaExpressionNode(lambda);
                case ParameterExpression parameter:
                    return new ParameterExpressionNode(parameter);
                case ConstantExpression constant:
                    return new ConstantExpressionNode(constant);
                case MemberExpression member:
                    return new MemberExpressionNode(member);
                case MethodCallExpression call:
                    return new MethodCallExpressionNode(call);
                case BinaryExpression binary:
                    return new BinaryExpressionNode(binary);
                case UnaryExpression unary:
                    return new UnaryExpressionNode(unary);
                case ConditionalExpression conditional:
                    return new ConditionalExpressionNode(conditional);
                case NewArrayExpression newArray:
                    return new NewArrayExpressionNode(newArray);
                case TypeBinaryExpression typeBinary:
                    return new TypeBinaryExpressionNode(typeBinary);
                // Object creation, member or list initialisers and invocations end here with
                // NotSupportedException in this stub; Serialize.Linq has node classes for those
                // kinds of expression.
                default:
                    throw new NotSupportedException($"Expression '{expression}' ({expression.NodeType}) cannot be serialized.");
            }
        }

        internal void SetCommon(Expression expression)
        {
            NodeType = expression.NodeType;
            Type = new TypeNode(expression.Type);
        }
    }
}

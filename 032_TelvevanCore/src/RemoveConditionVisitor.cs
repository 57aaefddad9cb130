/*
 * Rewrites a predicate lambda so that each comparison with an operand that is a member of a given
 * name becomes the constant true, which drops that filter from an AND chain. It also swaps the
 * lambda's parameter for a caller-supplied one, so the result can be placed in a new lambda.
 * VisitBinary handles AndAlso and OrElse by visiting both sides first and then passing each side
 * through ConditionRemoverVisitor again, while it matches comparisons directly.
 */
using System;
using System.Linq.Expressions;

namespace Telvevan.Core
{
    public class RemoveConditionVisitor<TEntity> : ExpressionVisitor where TEntity : class
    {
        private readonly string _propertyName;
        private readonly ParameterExpression _oldParameter;
        private readonly ParameterExpression _newParameter;

        /// <summary>
        /// The expression itself is not kept; only its first parameter is recorded, and the caller
        /// visits whichever node it wants rewritten.
        /// </summary>
        public RemoveConditionVisitor(Expression<Func<TEntity, bool>> expression, string propertyName, ParameterExpression newParameter)
        {
            _oldParameter = expression.Parameters[0];
            _newParameter = newParameter;
            _propertyName = propertyName;
        }

        protected override Expression VisitBinary(BinaryExpression node)
        {
            // true && ...
            if ((node.NodeType == ExpressionType.AndAlso || node.NodeType == ExpressionType.OrElse) && node.Left is ConstantExpression && (bool)(node.Left as ConstantExpression).Value)
                return Visit(node.Right);

            // ... && true
            if ((node.NodeType == ExpressionType.AndAlso || node.NodeType == ExpressionType.OrElse) && node.Right is ConstantExpression && (bool)(node.Right as ConstantExpression).Value)
                return Visit(node.Left);

            // all other expressions
            if (node.NodeType == ExpressionType.AndAlso || node.NodeType == ExpressionType.OrElse)
            {
                // Visiting both sides first already replaces matching comparisons and swaps the
                // parameter, so the ConditionRemoverVisitor pass that follows works on the
                // rewritten subtrees.
                var left = Visit(node.Left);
                var right = Visit(node.Right);

                left = RemoveCondition(left);
                right = RemoveCondition(right);

                if (left == Expression.Constant(true))
                {
                    if (node.NodeType == ExpressionType.AndAlso || node.NodeType == ExpressionType.OrElse)
                    {
                        if (right is BinaryExpression &&
                            ((right as BinaryExpression).NodeType == ExpressionType.OrElse || (right as BinaryExpression).NodeType == ExpressionType.AndAlso))
                        {
                            var rightVisitor = new ConditionRemoverVisitor(_propertyName);
                            var rightattempt = rightVisitor.Visit(right);
                            var rightcatch = new AndRemoverVisitor();
                            return rightcatch.Visit(rightattempt);
                        }

                        if (right is BinaryExpression && (right as BinaryExpression).NodeType == ExpressionType.AndAlso)
                        {
                            var completeBinaryRight = right as BinaryExpression;

                            if (completeBinaryRight.Left == Expression.Constant(true))
                            {
                                return Expression.OrElse(Visit(left), Visit(completeBinaryRight.Right));
                            }
                        }

                        return RemoveTrueConstant(right);
                    }
                }

                if (right == Expression.Constant(true))
                {
                    if (node.NodeType == ExpressionType.AndAlso || node.NodeType == ExpressionType.OrElse)
                    {
                        if (left is BinaryExpression &&
                            ((left as BinaryExpression).NodeType == ExpressionType.OrElse || (left as BinaryExpression).NodeType == ExpressionType.AndAlso))
                        {
                            var leftVisitor = new ConditionRemoverVisitor(_propertyName);
                            var leftattempt = leftVisitor.Visit(left);
                            var leftcatch = new AndRemoverVisitor();
                            return leftcatch.Visit(leftattempt);
                        }

                        if (left is BinaryExpression && (left as BinaryExpression).NodeType == ExpressionType.AndAlso)
                        {
                            var completeBinaryLeft = left as BinaryExpression;

                            if (completeBinaryLeft.Left == Expression.Constant(true))
                            {
                                return Expression.OrElse(Visit(completeBinaryLeft.Right), Visit(right));
                            }
                        }

                        return RemoveTrueConstant(left);
                    }
                }

                // A new node is built only when a side changed; otherwise control reaches
                // base.VisitBinary at the end, which visits both children again.
                if (left != node.Left || right != node.Right)
                {
                    return Expression.MakeBinary(node.NodeType, left, right);
                }

            }
            // comparisons on the property are replaced by true
            else if (node.NodeType == ExpressionType.GreaterThan ||
                node.NodeType == ExpressionType.GreaterThanOrEqual ||
                node.NodeType == ExpressionType.LessThan ||
                node.NodeType == ExpressionType.LessThanOrEqual ||
                node.NodeType == ExpressionType.Equal ||
                node.NodeType == ExpressionType.NotEqual)
            {
                // Matching is by exact member name on either operand. With Age, both x.Age > 3 and
                // 3 < x.Age become true, and so does x.Owner.Age == 1, because the object that
                // owns the member is not checked. ConditionFinderVisitor instead matches on a
                // substring.
                if ((node.Left is MemberExpression && (node.Left as MemberExpression).Member.Name == _propertyName) ||
                   (node.Right is MemberExpression && (node.Right as MemberExpression).Member.Name == _propertyName))
                {
                    return Expression.Constant(true);
                }
            }

            return base.VisitBinary(node);
        }

        /// <summary>
        /// Recurses through binary nodes and rebuilds each one from its processed sides with its
        /// original node type. Where one side comes back null only the other is kept, and where
        /// both do the whole node is dropped.
        /// </summary>
        private Expression RemoveTrueConstant(Expression expression)
        {
            if (expression == Expression.Constant(true)) return null;
            var binary = expression as BinaryExpression;

            if (binary != null)
            {
                Expression left = RemoveTrueConstant(binary.Left);
                Expression right = RemoveTrueConstant(binary.Right);
                if (left == null && right == null)
                    return null;
                if (left == null)
                    return right;
                if (right == null)
                    return left;

                return Expression.MakeBinary(binary.NodeType, left, right);
            }

            return expression;
        }
        /// <summary>
        /// Each reference to the original lambda parameter is swapped for the new one, so the
        /// rewritten body can be wrapped in a lambda over _newParameter; other parameters pass
        /// through.
        /// </summary>
        protected override Expression VisitParameter(ParameterExpression node)
        {
            if (node == _oldParameter)
            {
                return _newParameter;
            }
            return base.VisitParameter(node);
        }

        /// <summary>
        /// Runs a fresh ConditionRemoverVisitor, which swaps no parameters, on any expression given
        /// to it.
        /// </summary>
        public Expression RemoveCondition(Expression expression)
        {
            var visitor = new ConditionRemoverVisitor(_propertyName);

            return visitor.Visit(expression);
        }

        /// <summary>
        /// Looks only at AndAlso nodes. Any other node, and any AndAlso whose checks do not match,
        /// goes to the base visitor, which visits the children.
        /// </summary>
        class AndRemoverVisitor : ExpressionVisitor
        {
            protected override Expression VisitBinary(BinaryExpression node)
            {

                if (node.NodeType == ExpressionType.AndAlso)
                {
                    if (node.Left == Expression.Constant(true))
                        return this.Visit(node.Right);
                    if (node.Right == Expression.Constant(true))
                        return this.Visit(node.Left);
                }
                return base.VisitBinary(node);
            }
        }
        /// <summary>
        /// Unlike the outer visitor, it swaps no parameters, and it reaches AndAlso and OrElse only
        /// through the base visitor, which visits and rebuilds both sides. For example, with Age,
        /// x.Name == "a" &amp;&amp; x.Age &gt; 3 becomes x.Name == "a" &amp;&amp; true.
        /// </summary>
        class ConditionRemoverVisitor : ExpressionVisitor
        {
            private readonly string _propertyName;

            public ConditionRemoverVisitor(string propertyName)
            {
                _propertyName = propertyName;
            }

            protected override Expression VisitBinary(BinaryExpression node)
            {
                if (node.NodeType == ExpressionType.GreaterThan ||
                    node.NodeType == ExpressionType.GreaterThanOrEqual ||
                    node.NodeType == ExpressionType.LessThan ||
                    node.NodeType == ExpressionType.LessThanOrEqual ||
                    node.NodeType == ExpressionType.Equal ||
                    node.NodeType == ExpressionType.NotEqual)
                {
                    if ((node.Left is MemberExpression && (node.Left as MemberExpression).Member.Name == _propertyName) ||
                        (node.Right is MemberExpression && (node.Right as MemberExpression).Member.Name == _propertyName))
                    {
                        return Expression.Constant(true);
                    }
                    else
                    {
                        // Operands of a non-matching comparison are still visited, so a nested
                        // match such as the one in (x.Age > 3) == flag is replaced. The original
                        // node is returned when nothing changed.
                        var left = Visit(node.Left);
                        var right = Visit(node.Right);

                        if (left != node.Left || right != node.Right)
                        {
                            return Expression.MakeBinary(node.NodeType, left, right);
                        }
                        return node;
                    }
                }

                return base.VisitBinary(node);
            }
        }
    }
}

/*
 * Collects binary nodes, such as comparisons, whose left operand is a member whose name contains a
 * given text. It passes through AndAlso and OrElse so that conditions anywhere in a chain are
 * found. Results accumulate across Visit calls on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Telvevan.Core
{
    public class ConditionFinderVisitor : ExpressionVisitor
    {
        private readonly List<Expression> _foundConditions;
        private readonly string _memberName;

        public ConditionFinderVisitor(string memberName)
        {
            _memberName = memberName;
            _foundConditions = new List<Expression>();
        }

        public IReadOnlyCollection<Expression> FoundConditions
        {
            get { return _foundConditions.AsReadOnly(); }
        }

        protected override Expression VisitBinary(BinaryExpression node)
        {
            // Logical nodes are never recorded themselves; their sides are visited and the node is
            // rebuilt by Update, which returns the same node when neither side changed.
            if (node.NodeType == ExpressionType.AndAlso ||
                node.NodeType == ExpressionType.OrElse)
            {
                var left = this.Visit(node.Left);
                var right = this.Visit(node.Right);
                return node.Update(left, node.Conversion, right);
            }

            var property = node.Left as MemberExpression;

            // Contains makes this a substring test, so Id also matches x.UserId. Only the left
            // side is checked, so 5 == x.Id is not recorded. base.VisitBinary then visits the
            // children, so nested matches are found too.
            if (property != null && property.Member.Name.Contains(_memberName))
                _foundConditions.Add(node);

            return base.VisitBinary(node);
        }
    }
}

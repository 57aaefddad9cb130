// Stand-in for the Serialize.Linq package (not served): one node class per kind of expression that a
// predicate holds (lambda, parameter, constant, member access, method call, binary, unary,
// conditional, new array, type test).
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Serialize.Linq.Nodes
{
    public class LambdaExpressionNode : ExpressionNode
    {
        public LambdaExpressionNode()
        {
        }

        public LambdaExpressionNode(LambdaExpression expression)
        {
            SetCommon(expression);
            Parameters = expression.Parameters.Select(p => new ParameterExpressionNode(p)).ToArray();
            Body = Create(expression.Body);
        }

        public ParameterExpressionNode[] Parameters { get; set; }

        public ExpressionNode Body { get; set; }

        public override Expression ToExpression(ExpressionContext context)
        {
            var parameters = Parameters.Select(p => (ParameterExpression)p.ToExpression(context)).ToArray();
            return Expression.Lambda(Type.ToType(context), Body.ToExpression(context), parameters);
        }
    }

    public class ParameterExpressionNode : ExpressionNode
    {
        public ParameterExpressionNode()
        {
        }

        public ParameterExpressionNode(ParameterExpression expression)
        {
            SetCommon(expression);
            Name = expression.Name;
        }

        public string Name { get; set; }

        public override Expression ToExpression(ExpressionContext context)
        {
            return context.GetParameterExpression(Type.ToType(context), Name);
        }
    }

    public class ConstantExpressionNode : ExpressionNode
    {
        public ConstantExpressionNode()
        {
        }

        public ConstantExpressionNode(ConstantExpression expression)
        {
            SetCommon(expression);
            if (ConstantValues.IsCollection(expression.Type))
                Values = ConstantValues.ToTexts(expression.Value, expression.Type);
            else
                Value = ConstantValues.ToText(expression.Value, expression.Type);
        }

        /// <summary>A single value as invariant text (null for null).</summary>
        public string Value { get; set; }

        /// <summary>The items of a collection value as invariant text.</summary>
        public string[] Values { get; set; }

        public override Expression ToExpression(ExpressionContext context)
        {
            var type = Type.ToType(context);
            var value = ConstantValues.IsCollection(type)
                ? ConstantValues.FromTexts(Values, type)
                : ConstantValues.FromText(Value, type);
            return Expression.Constant(value, type);
        }
    }

    public class MemberExpressionNode : ExpressionNode
    {
        public MemberExpressionNode()
        {
        }

        public MemberExpressionNode(MemberExpression expression)
        {
            SetCommon(expression);
            Expression = Create(expression.Expression);
            Member = new MemberInfoNode(expression.Member);
        }

        public ExpressionNode Expression { get; set; }

        public MemberInfoNode Member { get; set; }

        public override Expression ToExpression(ExpressionContext context)
        {
            return System.Linq.Expressions.Expression.MakeMemberAccess(Expression?.ToExpression(context), Member.ToMemberInfo(context));
        }
    }

    public class MethodCallExpressionNode : ExpressionNode
    {
        public MethodCallExpressionNode()
        {
        }

        public MethodCallExpressionNode(MethodCallExpression expression)
        {
            SetCommon(expression);
            Object = Create(expression.Object);
            Method = new MethodInfoNode(expression.Method);
            Arguments = expression.Arguments.Select(Create).ToArray();
        }

        public ExpressionNode Object { get; set; }

        public MethodInfoNode Method { get; set; }

        public ExpressionNode[] Arguments { get; set; }

        public override Expression ToExpression(ExpressionContext context)
        {
            return Expression.Call(Object?.ToExpression(context), Method.ToMethodInfo(context),
                (Arguments ?? new ExpressionNode[0]).Select(a => a.ToExpression(context)));
        }
    }

    public class BinaryExpressionNode : ExpressionNode
    {
        public BinaryExpressionNode()
        {
        }

        public BinaryExpressionNode(BinaryExpression expression)
        {
            SetCommon(expression);
            Left = Create(expression.Left);
            Right = Create(expression.Right);
            IsLiftedToNull = expression.IsLiftedToNull;
            if (expression.Method != null)
                Method = new MethodInfoNode(expression.Method);
        }

        public ExpressionNode Left { get; set; }

        public ExpressionNode Right { get; set; }

        public bool IsLiftedToNull { get; set; }

        public MethodInfoNode Method { get; set; }

        public override Expression ToExpression(ExpressionContext context)
        {
            return Expression.MakeBinary(NodeType, Left.ToExpression(context), Right.ToExpression(context),
                IsLiftedToNull, Method?.ToMethodInfo(context));
        }
    }

    public class UnaryExpressionNode : ExpressionNode
    {
        public UnaryExpressionNode()
        {
        }

        public UnaryExpressionNode(UnaryExpression expression)
        {
            SetCommon(expression);
            Operand = Create(expression.Operand);
            if (expression.Method != null)
                Method = new MethodInfoNode(expression.Method);
        }

        public ExpressionNode Operand { get; set; }

        public MethodInfoNode Method { get; set; }

        public override Expression ToExpression(ExpressionContext context)
        {
            var operand = Operand.ToExpression(context);
            if (NodeType == ExpressionType.Quote)
                return Expression.Quote(operand);
            return Expression.MakeUnary(NodeType, operand, Type.ToType(context), Method?.ToMethodInfo(context));
        }
    }

    public class ConditionalExpressionNode : ExpressionNode
    {
        public ConditionalExpressionNode()
        {
        }

        public ConditionalExpressionNode(ConditionalExpression expression)
        {
            SetCommon(expression);
            Test = Create(expression.Test);
            IfTrue = Create(expression.IfTrue);
            IfFalse = Create(expression.IfFalse);
        }

        public ExpressionNode Test { get; set; }

        public ExpressionNode IfTrue { get; set; }

        public ExpressionNode IfFalse { get; set; }

        public override Expression ToExpression(ExpressionContext context)
        {
            return Expression.Condition(Test.ToExpression(context), IfTrue.ToExpression(context), IfFalse.ToExpression(context), Type.ToType(context));
        }
    }

    public class NewArrayExpressionNode : ExpressionNode
    {
        public NewArrayExpressionNode()
        {
        }

        public NewArrayExpressionNode(NewArrayExpression expression)
        {
            SetCommon(expression);
            Expressions = expression.Expressions.Select(Create).ToArray();
        }

        public ExpressionNode[] Expressions { get; set; }

        public override Expression ToExpression(ExpressionContext context)
        {
            var elementType = Type.ToType(context).GetElementType();
            var items = Expressions.Select(e => e.ToExpression(context));
            return NodeType == ExpressionType.NewArrayBounds
                ? Expression.NewArrayBounds(elementType, items)
                : Expression.NewArrayInit(elementType, items);
        }
    }

    public class TypeBinaryExpressionNode : ExpressionNode
    {
        public TypeBinaryExpressionNode()
        {
        }

        public TypeBinaryExpressionNode(TypeBinaryExpression expression)
        {
            SetCommon(expression);
            Expression = Create(expression.Expression);
            TypeOperand = new TypeNode(expression.TypeOperand);
        }

        public ExpressionNode Expression { get; set; }

        public TypeNode TypeOperand { get; set; }

        public override Expression ToExpression(ExpressionContext context)
        {
            var operand = Expression.ToExpression(context);
            var type = TypeOperand.ToType(context);
            return NodeType == ExpressionType.TypeEqual
                ? System.Linq.Expressions.Expression.TypeEqual(operand, type)
                : System.Linq.Expressions.Expression.TypeIs(operand, type);
        }
    }
}

// Stand-in for the Serialize.Linq package (not served): an expression to text and back through an
// ITextSerializer.
using System.Linq.Expressions;
using Serialize.Linq.Extensions;
using Serialize.Linq.Interfaces;
using Serialize.Linq.Nodes;

namespace Serialize.Linq.Serializers
{
    public class ExpressionSerializer
    {
        private readonly ITextSerializer _serializer;

        public ExpressionSerializer(ITextSerializer serializer)
        {
            _serializer = serializer;
        }

        public string SerializeText(Expression expression) => _serializer.Serialize(expression.ToExpressionNode());

        public Expression DeserializeText(string text) => _serializer.Deserialize<ExpressionNode>(text).ToExpression();
    }
}

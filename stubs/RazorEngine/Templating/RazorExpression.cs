// Stand-in for the RazorEngine package (not served): the C# expressions a template writes, parsed and
// evaluated against the model at render time. Members are read from JSON objects (Newtonsoft),
// dictionaries, ExpandoObjects and plain objects alike; literals, ! - * / % + -, comparisons, == !=,
// && ||, ?? and ?: work, and methods are called by reflection (static ones on DateTime, Guid, string,
// Math, Convert), plus Raw(...) / Html.Raw(...) for unencoded output.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;

namespace RazorEngine.Templating
{
    internal abstract class RazorExpression
    {
        public sealed class RawString
        {
            public string Text;

            public override string ToString() => Text;
        }

        private sealed class TypeRef
        {
            public Type Type;
        }

        private sealed class HtmlHelper
        {
        }

        /// <summary>
        /// Only these type names can prefix a static call or member, where the real engine's
        /// compiled C# can use any type in scope. System maps to null and Name.Evaluate then
        /// throws, so a qualified name such as System.Math.Max fails.
        /// </summary>
        private static readonly Dictionary<string, Type> StaticTypes = new Dictionary<string, Type>
        {
            ["DateTime"] = typeof(DateTime),
            ["DateTimeOffset"] = typeof(DateTimeOffset),
            ["Guid"] = typeof(Guid),
            ["string"] = typeof(string),
            ["String"] = typeof(string),
            ["Math"] = typeof(Math),
            ["Convert"] = typeof(Convert),
            ["System"] = null,
        };

        public abstract object Evaluate(RazorTemplate.Scope scope);

        /// <summary>
        /// Lambdas, casts, new, is, as, typeof and generic arguments are valid in the real engine's
        /// compiled C# but are not parsed as such here. They usually end in
        /// TemplateParsingException, or are read as other forms: a&lt;b&gt;c is taken as two
        /// comparisons.
        /// </summary>
        public static RazorExpression Parse(string text)
        {
            var parser = new Parser(Tokenize(text));
            var expression = parser.ParseExpression();
            parser.ExpectEnd(text);
            return expression;
        }

        public static object Unwrap(object value)
        {
            return value is JValue jvalue ? jvalue.Value : value;
        }

        public static bool IsTrue(object value)
        {
            // Anything but a boolean true counts as false, including null and numbers. Compiled C#
            // rejects a non-bool condition, while here ! on a non-bool gives true.
            return Unwrap(value) is bool b && b;
        }

        public static string ToText(object value)
        {
            value = Unwrap(value);
            switch (value)
            {
                case null:
                    return string.Empty;
                case JToken token:
                    return token.ToString();
                default:
                    return Convert.ToString(value, CultureInfo.CurrentCulture);
            }
        }

        // ---- tokens ----

        private enum TokenKind { Identifier, Number, String, Char, Symbol, End }

        private struct Token
        {
            public TokenKind Kind;
            public string Text;
            public object Value;
        }

        private static List<Token> Tokenize(string s)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                if (char.IsLetter(c) || c == '_')
                {
                    int start = i;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_'))
                        i++;
                    tokens.Add(new Token { Kind = TokenKind.Identifier, Text = s.Substring(start, i - start) });
                    continue;
                }
                if (char.IsDigit(c))
                {
                    int start = i;
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                        i++;
                    var number = s.Substring(start, i - start);
                    while (i < s.Length && "mMdDfFlLuU".IndexOf(s[i]) >= 0)
                        i++;
                    // A literal with a dot is always a decimal and suffixes are skipped, so 2.5,
                    // 2.5d and 2.5f are all decimal here, where C# makes them double, double and
                    // float. An integer becomes int up to int.MaxValue and long above it, so 5L
                    // still gives int, and a value beyond long.MaxValue makes long.Parse throw.
                    object value = number.Contains('.')
                        ? (object)decimal.Parse(number, CultureInfo.InvariantCulture)
                        : long.Parse(number, CultureInfo.InvariantCulture) is long l && l <= int.MaxValue ? (object)(int)l : l;
                    tokens.Add(new Token { Kind = TokenKind.Number, Value = value, Text = number });
                    continue;
                }
                if (c == '"' || c == '\'' || c == '@' && i + 1 < s.Length && s[i + 1] == '"')
                {
                    bool verbatim = c == '@';
                    if (verbatim)
                        i++;
                    char quote = s[i++];
                    var text = new StringBuilder();
                    while (i < s.Length && s[i] != quote)
                    {
                        if (s[i] == '\\' && !verbatim && i + 1 < s.Length)
                        {
                            char e = s[++i];
                            text.Append(e == 'n' ? '\n' : e == 'r' ? '\r' : e == 't' ? '\t' : e == '0' ? '\0' : e);
                        }
                        else
                        {
                            text.Append(s[i]);
                        }
                        i++;
                    }
                    // An unclosed quote takes the rest of the text as the string with no error,
                    // where C# would reject it.
                    i++;
                    tokens.Add(quote == '\''
                        ? new Token { Kind = TokenKind.Char, Value = text.Length > 0 ? text[0] : '\0' }
                        : new Token { Kind = TokenKind.String, Value = text.ToString() });
                    continue;
                }
                var two = i + 1 < s.Length ? s.Substring(i, 2) : null;
                if (two != null && new[] { "==", "!=", "<=", ">=", "&&", "||", "??", "?." }.Contains(two))
                {
                    tokens.Add(new Token { Kind = TokenKind.Symbol, Text = two });
                    i += 2;
                    continue;
                }
                tokens.Add(new Token { Kind = TokenKind.Symbol, Text = c.ToString() });
                i++;
            }
            tokens.Add(new Token { Kind = TokenKind.End, Text = string.Empty });
            return tokens;
        }

        // ---- parser ----

        private sealed class Parser
        {
            private readonly List<Token> _tokens;
            private int _i;

            public Parser(List<Token> tokens)
            {
                _tokens = tokens;
            }

            private Token Peek => _tokens[_i];

            private bool IsSymbol(string symbol) => Peek.Kind == TokenKind.Symbol && Peek.Text == symbol;

            private bool Accept(string symbol)
            {
                if (!IsSymbol(symbol))
                    return false;
                _i++;
                return true;
            }

            private void Expect(string symbol)
            {
                if (!Accept(symbol))
                    throw new TemplateParsingException($"'{symbol}' expected before '{Peek.Text}'.");
            }

            public void ExpectEnd(string text)
            {
                if (Peek.Kind != TokenKind.End)
                    throw new TemplateParsingException($"Unexpected '{Peek.Text}' in '{text}'.");
            }

            public RazorExpression ParseExpression()
            {
                var condition = ParseBinary(0);
                if (Accept("?"))
                {
                    var ifTrue = ParseExpression();
                    Expect(":");
                    return new Conditional { Test = condition, IfTrue = ifTrue, IfFalse = ParseExpression() };
                }
                return condition;
            }

            private static readonly string[][] Levels =
            {
                new[] { "??" }, new[] { "||" }, new[] { "&&" }, new[] { "==", "!=" },
                new[] { "<", ">", "<=", ">=" }, new[] { "+", "-" }, new[] { "*", "/", "%" },
            };

            private RazorExpression ParseBinary(int level)
            {
                if (level == Levels.Length)
                    return ParseUnary();
                var left = ParseBinary(level + 1);
                while (Peek.Kind == TokenKind.Symbol && Levels[level].Contains(Peek.Text))
                {
                    var op = _tokens[_i++].Text;
                    left = new Binary { Operator = op, Left = left, Right = ParseBinary(level + 1) };
                }
                return left;
            }

            private RazorExpression ParseUnary()
            {
                if (Accept("!"))
                    return new Unary { Operator = "!", Operand = ParseUnary() };
                if (Accept("-"))
                    return new Unary { Operator = "-", Operand = ParseUnary() };
                return ParsePostfix(ParsePrimary());
            }

            private RazorExpression ParsePrimary()
            {
                var token = _tokens[_i++];
                switch (token.Kind)
                {
                    case TokenKind.Number:
                    case TokenKind.String:
                    case TokenKind.Char:
                        return new Literal { Value = token.Value };
                    case TokenKind.Identifier:
                        if (token.Text == "true" || token.Text == "false")
                            return new Literal { Value = token.Text == "true" };
                        if (token.Text == "null")
                            return new Literal { Value = null };
                        return new Name { Identifier = token.Text };
                    case TokenKind.Symbol when token.Text == "(":
                        var inner = ParseExpression();
                        Expect(")");
                        return inner;
                    default:
                        throw new TemplateParsingException($"Unexpected '{token.Text}'.");
                }
            }

            private RazorExpression ParsePostfix(RazorExpression target)
            {
                while (true)
                {
                    if (IsSymbol(".") || IsSymbol("?."))
                    {
                        bool nullSafe = _tokens[_i++].Text == "?.";
                        var name = _tokens[_i++];
                        if (name.Kind != TokenKind.Identifier)
                            throw new TemplateParsingException($"Member name expected before '{name.Text}'.");
                        if (Accept("("))
                            target = new Call { Target = target, Method = name.Text, Arguments = ParseArguments(")"), NullSafe = nullSafe };
                        else
                            target = new Member { Target = target, Name = name.Text, NullSafe = nullSafe };
                    }
                    else if (Accept("["))
                    {
                        target = new Index { Target = target, Arguments = ParseArguments("]") };
                    }
                    else if (target is Name function && Accept("("))
                    {
                        target = new Call { Target = null, Method = function.Identifier, Arguments = ParseArguments(")") };
                    }
                    else
                    {
                        return target;
                    }
                }
            }

            private List<RazorExpression> ParseArguments(string close)
            {
                var arguments = new List<RazorExpression>();
                if (Accept(close))
                    return arguments;
                do
                {
                    arguments.Add(ParseExpression());
                }
                while (Accept(","));
                Expect(close);
                return arguments;
            }
        }

        // ---- evaluation ----

        private sealed class Literal : RazorExpression
        {
            public object Value;

            public override object Evaluate(RazorTemplate.Scope scope) => Value;
        }

        private sealed class Name : RazorExpression
        {
            public string Identifier;

            public override object Evaluate(RazorTemplate.Scope scope)
            {
                if (scope.TryGet(Identifier, out var value))
                    return value;
                if (Identifier == "Html")
                    return new HtmlHelper();
                if (StaticTypes.TryGetValue(Identifier, out var type) && type != null)
                    return new TypeRef { Type = type };
                throw new InvalidOperationException($"The name '{Identifier}' does not exist in the current context.");
            }
        }

        private sealed class Member : RazorExpression
        {
            public RazorExpression Target;
            public string Name;
            public bool NullSafe;

            public override object Evaluate(RazorTemplate.Scope scope)
            {
                var target = Target.Evaluate(scope);
                if (target == null && NullSafe)
                    return null;
                return GetMember(target, Name);
            }
        }

        private sealed class Index : RazorExpression
        {
            public RazorExpression Target;
            public List<RazorExpression> Arguments;

            public override object Evaluate(RazorTemplate.Scope scope)
            {
                var target = Unwrap(Target.Evaluate(scope));
                // Only the first index argument is read. Any further ones, which C# would pass to
                // a multi-parameter indexer, are evaluated and dropped.
                var key = Unwrap(Arguments[0].Evaluate(scope));
                switch (target)
                {
                    case JObject jobject:
                        return Unwrap(jobject[Convert.ToString(key, CultureInfo.InvariantCulture)]);
                    case JArray jarray:
                        return Unwrap(jarray[Convert.ToInt32(key, CultureInfo.InvariantCulture)]);
                    case IDictionary<string, object> dictionary:
                        return dictionary.TryGetValue(Convert.ToString(key, CultureInfo.InvariantCulture), out var value) ? Unwrap(value) : null;
                    case IDictionary dictionary:
                        return Unwrap(dictionary[key]);
                    case string text:
                        return text[Convert.ToInt32(key, CultureInfo.InvariantCulture)];
                    case IList list:
                        return Unwrap(list[Convert.ToInt32(key, CultureInfo.InvariantCulture)]);
                    case null:
                        throw new NullReferenceException("Cannot index a null value.");
                    default:
                        var indexer = target.GetType().GetProperties().FirstOrDefault(p => p.GetIndexParameters().Length == 1);
                        if (indexer == null)
                            throw new InvalidOperationException($"Cannot index {target.GetType().Name}.");
                        return indexer.GetValue(target, new[] { ChangeType(key, indexer.GetIndexParameters()[0].ParameterType) });
                }
            }
        }

        private sealed class Call : RazorExpression
        {
            public RazorExpression Target;
            public string Method;
            public List<RazorExpression> Arguments;
            public bool NullSafe;

            public override object Evaluate(RazorTemplate.Scope scope)
            {
                var arguments = Arguments.Select(a => Unwrap(a.Evaluate(scope))).ToArray();
                var target = Target?.Evaluate(scope);
                if ((Target == null || target is HtmlHelper) && Method == "Raw")
                    return new RawString { Text = ToText(arguments[0]) };
                if (Target == null)
                    throw new InvalidOperationException($"The name '{Method}' does not exist in the current context.");
                target = Unwrap(target);
                if (target == null)
                {
                    if (NullSafe)
                        return null;
                    throw new NullReferenceException($"Cannot call {Method} on a null value.");
                }
                if (target is TypeRef type)
                    return Invoke(type.Type, null, Method, arguments, BindingFlags.Public | BindingFlags.Static);
                return Invoke(target.GetType(), target, Method, arguments, BindingFlags.Public | BindingFlags.Instance);
            }
        }

        private sealed class Unary : RazorExpression
        {
            public string Operator;
            public RazorExpression Operand;

            public override object Evaluate(RazorTemplate.Scope scope)
            {
                var value = Unwrap(Operand.Evaluate(scope));
                if (Operator == "!")
                    return !IsTrue(value);
                return value == null ? null : Arithmetic("-", 0, value);
            }
        }

        private sealed class Conditional : RazorExpression
        {
            public RazorExpression Test, IfTrue, IfFalse;

            public override object Evaluate(RazorTemplate.Scope scope) =>
                IsTrue(Test.Evaluate(scope)) ? IfTrue.Evaluate(scope) : IfFalse.Evaluate(scope);
        }

        private sealed class Binary : RazorExpression
        {
            public string Operator;
            public RazorExpression Left, Right;

            public override object Evaluate(RazorTemplate.Scope scope)
            {
                var left = Unwrap(Left.Evaluate(scope));
                switch (Operator)
                {
                    case "&&":
                        return IsTrue(left) && IsTrue(Right.Evaluate(scope));
                    case "||":
                        return IsTrue(left) || IsTrue(Right.Evaluate(scope));
                    case "??":
                        return left ?? Unwrap(Right.Evaluate(scope));
                }
                var right = Unwrap(Right.Evaluate(scope));
                switch (Operator)
                {
                    case "==":
                        return AreEqual(left, right);
                    case "!=":
                        return !AreEqual(left, right);
                    case "<":
                    case ">":
                    case "<=":
                    case ">=":
                        if (left == null || right == null)
                            return false;
                        int order = Compare(left, right);
                        return Operator == "<" ? order < 0 : Operator == ">" ? order > 0 : Operator == "<=" ? order <= 0 : order >= 0;
                    // Two chars are joined as text here, so 'a' + 'b' gives "ab", while C# adds
                    // their codes and gives the int 195.
                    case "+" when left is string || right is string || left is char && right is char:
                        return ToText(left) + ToText(right);
                    default:
                        if (left == null || right == null)
                            return null;
                        return Arithmetic(Operator, left, right);
                }
            }
        }

        private static bool IsNumber(object value) =>
            value is byte || value is sbyte || value is short || value is ushort || value is int || value is uint
            || value is long || value is ulong || value is float || value is double || value is decimal;

        private static bool AreEqual(object left, object right)
        {
            if (left == null || right == null)
                return left == null && right == null;
            if (IsNumber(left) && IsNumber(right))
                return Compare(left, right) == 0;
            if (left is Enum || right is Enum)
            {
                // An enum compared with a string is compared by name, so e == "Open" can be true
                // here, though C# does not compile that comparison.
                if (left is string || right is string)
                    return string.Equals(left.ToString(), right.ToString(), StringComparison.Ordinal);
                return Convert.ToInt64(left, CultureInfo.InvariantCulture) == Convert.ToInt64(right, CultureInfo.InvariantCulture);
            }
            if (left is char && right is string || left is string && right is char)
                return left.ToString() == right.ToString();
            return left.Equals(right);
        }

        private static int Compare(object left, object right)
        {
            if (IsNumber(left) && IsNumber(right))
            {
                if (left is double || left is float || right is double || right is float)
                    return Convert.ToDouble(left, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(right, CultureInfo.InvariantCulture));
                return Convert.ToDecimal(left, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(right, CultureInfo.InvariantCulture));
            }
            if (left is string ls && right is string rs)
                return string.CompareOrdinal(ls, rs);
            if (left is IComparable comparable)
                return comparable.CompareTo(ChangeType(right, left.GetType()));
            throw new InvalidOperationException($"Cannot compare {left.GetType().Name} with {right.GetType().Name}.");
        }

        private static object Arithmetic(string op, object left, object right)
        {
            if (left is DateTime date && right is TimeSpan span)
                return op == "+" ? date + span : date - span;
            if (left is DateTime d1 && right is DateTime d2 && op == "-")
                return d1 - d2;
            if (left is double || left is float || right is double || right is float)
            {
                double a = Convert.ToDouble(left, CultureInfo.InvariantCulture), b = Convert.ToDouble(right, CultureInfo.InvariantCulture);
                return op == "+" ? a + b : op == "-" ? a - b : op == "*" ? a * b : op == "/" ? a / b : a % b;
            }
            if (left is decimal || right is decimal)
            {
                decimal a = Convert.ToDecimal(left, CultureInfo.InvariantCulture), b = Convert.ToDecimal(right, CultureInfo.InvariantCulture);
                return op == "+" ? a + b : op == "-" ? a - b : op == "*" ? a * b : op == "/" ? a / b : a % b;
            }
            // Every integer pair that is not long comes back as int, so uint and ulong lose their
            // type. A ulong above long.MaxValue makes Convert.ToInt64 throw OverflowException,
            // where C# would compute in ulong.
            long x = Convert.ToInt64(left, CultureInfo.InvariantCulture), y = Convert.ToInt64(right, CultureInfo.InvariantCulture);
            long result = op == "+" ? x + y : op == "-" ? x - y : op == "*" ? x * y : op == "/" ? x / y : x % y;
            return left is long || right is long ? (object)result : (int)result;
        }

        private static object GetMember(object target, string name)
        {
            target = Unwrap(target);
            switch (target)
            {
                case null:
                    throw new NullReferenceException($"Cannot read '{name}' of a null value.");
                case TypeRef type:
                    var staticMember = (MemberInfo)type.Type.GetProperty(name, BindingFlags.Public | BindingFlags.Static)
                        ?? type.Type.GetField(name, BindingFlags.Public | BindingFlags.Static);
                    if (staticMember == null)
                        throw new MissingMemberException(type.Type.Name, name);
                    return staticMember is PropertyInfo sp ? sp.GetValue(null) : ((FieldInfo)staticMember).GetValue(null);
                case JObject jobject:
                    var property = jobject.Property(name);
                    if (property != null)
                        return Unwrap(property.Value);
                    break;
                case IDictionary<string, object> dictionary:
                    if (dictionary.TryGetValue(name, out var value))
                        return Unwrap(value);
                    break;
                case IDictionary dictionary:
                    if (dictionary.Contains(name))
                        return Unwrap(dictionary[name]);
                    break;
                case DynamicViewBag viewBag:
                    return viewBag.Get(name);
            }
            var reflected = (MemberInfo)target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)
                ?? target.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
            if (reflected is PropertyInfo p)
                return Unwrap(p.GetValue(target));
            if (reflected is FieldInfo f)
                return Unwrap(f.GetValue(target));
            if (target is JObject || target is IDictionary<string, object> || target is IDictionary)
                return null;
            throw new MissingMemberException(target.GetType().Name, name);
        }

        private static object Invoke(Type type, object target, string name, object[] arguments, BindingFlags flags)
        {
            // Overloads are tried in reflection order, those with fewer object parameters first,
            // and the first whose arguments all convert runs. Numbers convert through
            // Convert.ChangeType, which rounds, so Math.Max(1, 2.5) may run an integer overload
            // and give 2, where C# picks the double overload and gives 2.5.
            foreach (var method in type.GetMethods(flags).Where(m => m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length == arguments.Length)
                .OrderBy(m => m.GetParameters().Count(p => p.ParameterType == typeof(object))))
            {
                var parameters = method.GetParameters();
                var converted = new object[arguments.Length];
                bool fits = true;
                for (int i = 0; i < arguments.Length && fits; i++)
                    fits = TryChangeType(arguments[i], parameters[i].ParameterType, out converted[i]);
                if (fits)
                    return Unwrap(method.Invoke(target, converted));
            }
            // Only these six argument-free calls exist as a fallback. Other extension methods such
            // as Where, Select or Sum, which the real engine's compiled templates can call, throw
            // MissingMethodException.
            if (target is IEnumerable items && arguments.Length == 0)
            {
                var list = items.Cast<object>().ToList();
                switch (name)
                {
                    case "Count":
                        return list.Count;
                    case "Any":
                        return list.Count > 0;
                    case "First":
                        return Unwrap(list.First());
                    case "FirstOrDefault":
                        return Unwrap(list.FirstOrDefault());
                    case "Last":
                        return Unwrap(list.Last());
                    case "LastOrDefault":
                        return Unwrap(list.LastOrDefault());
                }
            }
            throw new MissingMethodException(type.Name, name);
        }

        private static object ChangeType(object value, Type type)
        {
            if (!TryChangeType(value, type, out var result))
                throw new InvalidCastException($"Cannot convert {value?.GetType().Name ?? "null"} to {type.Name}.");
            return result;
        }

        private static bool TryChangeType(object value, Type type, out object result)
        {
            result = value;
            if (value == null)
                return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
            if (type.IsInstanceOfType(value))
                return true;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (IsNumber(value) && (target.IsPrimitive && target != typeof(bool) && target != typeof(char) || target == typeof(decimal)))
            {
                try
                {
                    result = Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
                    return true;
                }
                catch (OverflowException)
                {
                    return false;
                }
            }
            if (target.IsEnum && (IsNumber(value) || value is string))
            {
                result = value is string s ? Enum.Parse(target, s) : Enum.ToObject(target, value);
                return true;
            }
            return false;
        }
    }
}

// Stand-in for the RazorEngine package (not served): a parsed template and its rendering. The Razor
// subset read: text, @@, @* comments *@, @Model.A.B[0].C(...) and @(expression) (HTML-encoded unless
// wrapped in Raw(...)), @if (...) { } else if (...) { } else { }, @foreach (var x in ...) { },
// @{ var x = ...; } and, inside blocks, <text>...</text> and @: lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace RazorEngine.Templating
{
    internal sealed class RazorTemplate
    {
        private readonly List<Part> _parts;

        private RazorTemplate(List<Part> parts)
        {
            _parts = parts;
        }

        public static RazorTemplate Parse(string source)
        {
            return new RazorTemplate(new TemplateParser(source ?? string.Empty).ParseAll());
        }

        public string Render(object model, DynamicViewBag viewBag)
        {
            var output = new StringBuilder();
            var scope = new Scope(null);
            scope.Set("Model", model);
            scope.Set("ViewBag", viewBag ?? new DynamicViewBag());
            RenderParts(_parts, scope, output);
            return output.ToString();
        }

        private static void RenderParts(List<Part> parts, Scope scope, StringBuilder output)
        {
            foreach (var part in parts)
                part.Render(scope, output);
        }

        internal sealed class Scope
        {
            private readonly Scope _parent;
            private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

            public Scope(Scope parent)
            {
                _parent = parent;
            }

            public bool TryGet(string name, out object value)
            {
                for (var s = this; s != null; s = s._parent)
                {
                    if (s._values.TryGetValue(name, out value))
                        return true;
                }
                value = null;
                return false;
            }

            public void Set(string name, object value)
            {
                for (var s = this; s != null; s = s._parent)
                {
                    if (s._values.ContainsKey(name))
                    {
                        s._values[name] = value;
                        return;
                    }
                }
                _values[name] = value;
            }

            public void Declare(string name, object value) => _values[name] = value;
        }

        private abstract class Part
        {
            public abstract void Render(Scope scope, StringBuilder output);
        }

        private sealed class TextPart : Part
        {
            public string Text;

            public override void Render(Scope scope, StringBuilder output) => output.Append(Text);
        }

        private sealed class ExpressionPart : Part
        {
            public RazorExpression Expression;

            public override void Render(Scope scope, StringBuilder output)
            {
                var value = Expression.Evaluate(scope);
                if (value is RazorExpression.RawString raw)
                    output.Append(raw.Text);
                else
                    output.Append(WebUtility.HtmlEncode(RazorExpression.ToText(value)));
            }
        }

        private sealed class IfPart : Part
        {
            public List<KeyValuePair<RazorExpression, List<Part>>> Branches = new List<KeyValuePair<RazorExpression, List<Part>>>();
            public List<Part> Else;

            public override void Render(Scope scope, StringBuilder output)
            {
                foreach (var branch in Branches)
                {
                    if (RazorExpression.IsTrue(branch.Key.Evaluate(scope)))
                    {
                        RenderParts(branch.Value, new Scope(scope), output);
                        return;
                    }
                }
                if (Else != null)
                    RenderParts(Else, new Scope(scope), output);
            }
        }

        private sealed class ForeachPart : Part
        {
            public string Variable;
            public RazorExpression Source;
            public List<Part> Body;

            public override void Render(Scope scope, StringBuilder output)
            {
                // A source that is null or not enumerable renders nothing here, whereas a C#
                // foreach in a Razor template throws on a null collection.
                if (!(Source.Evaluate(scope) is IEnumerable items))
                    return;
                foreach (var item in items)
                {
                    var inner = new Scope(scope);
                    inner.Declare(Variable, RazorExpression.Unwrap(item));
                    RenderParts(Body, inner, output);
                }
            }
        }

        private sealed class CodePart : Part
        {
            public List<KeyValuePair<string, RazorExpression>> Assignments = new List<KeyValuePair<string, RazorExpression>>();
            public List<bool> Declarations = new List<bool>();

            public override void Render(Scope scope, StringBuilder output)
            {
                for (int i = 0; i < Assignments.Count; i++)
                {
                    var value = Assignments[i].Value.Evaluate(scope);
                    if (Declarations[i])
                        scope.Declare(Assignments[i].Key, value);
                    else
                        scope.Set(Assignments[i].Key, value);
                }
            }
        }

        private sealed class TemplateParser
        {
            private readonly string _s;
            private int _pos;

            public TemplateParser(string source)
            {
                _s = source;
            }

            public List<Part> ParseAll() => ParseText(0, _s.Length, false);

            private List<Part> ParseText(int start, int end, bool inBlock)
            {
                var parts = new List<Part>();
                var text = new StringBuilder();
                _pos = start;
                while (_pos < end)
                {
                    char c = _s[_pos];
                    if (inBlock && string.CompareOrdinal(_s, _pos, "<text>", 0, 6) == 0)
                    {
                        _pos += 6;
                        continue;
                    }
                    if (inBlock && string.CompareOrdinal(_s, _pos, "</text>", 0, 7) == 0)
                    {
                        _pos += 7;
                        continue;
                    }
                    if (c != '@' || _pos + 1 >= end)
                    {
                        text.Append(c);
                        _pos++;
                        continue;
                    }
                    char next = _s[_pos + 1];
                    if (next == '@')
                    {
                        text.Append('@');
                        _pos += 2;
                        continue;
                    }
                    if (next == '*')
                    {
                        int close = _s.IndexOf("*@", _pos + 2, StringComparison.Ordinal);
                        // An unclosed @* comment swallows the rest of the text silently in this
                        // stub, whereas Razor reports an unterminated block comment as a parse
                        // error.
                        _pos = close < 0 ? end : close + 2;
                        continue;
                    }
                    if (inBlock && next == ':')
                    {
                        _pos += 2;
                        continue;
                    }
                    if (_pos > 0 && char.IsLetterOrDigit(_s[_pos - 1]) && char.IsLetter(next))
                    {
                        // An e-mail address such as a@b.com stays text.
                        text.Append(c);
                        _pos++;
                        continue;
                    }
                    if (next == '(')
                    {
                        Flush(parts, text);
                        int close = MatchClose(_pos + 1, '(', ')');
                        parts.Add(new ExpressionPart { Expression = RazorExpression.Parse(_s.Substring(_pos + 2, close - _pos - 2)) });
                        _pos = close + 1;
                        continue;
                    }
                    if (next == '{' || IsKeyword("if") || IsKeyword("foreach"))
                    {
                        TrimLineIndent(text);
                        Flush(parts, text);
                        parts.Add(next == '{' ? ParseCode() : IsKeyword("if") ? ParseIf() : ParseForeach());
                        SkipLineEnd();
                        continue;
                    }
                    if (char.IsLetter(next) || next == '_')
                    {
                        Flush(parts, text);
                        int exprEnd = ImplicitEnd(_pos + 1, end);
                        parts.Add(new ExpressionPart { Expression = RazorExpression.Parse(_s.Substring(_pos + 1, exprEnd - _pos - 1)) });
                        _pos = exprEnd;
                        continue;
                    }
                    text.Append(c);
                    _pos++;
                }
                Flush(parts, text);
                _pos = end;
                return parts;
            }

            private static void Flush(List<Part> parts, StringBuilder text)
            {
                if (text.Length > 0)
                    parts.Add(new TextPart { Text = text.ToString() });
                text.Clear();
            }

            private bool IsKeyword(string keyword)
            {
                int at = _pos + 1;
                if (string.CompareOrdinal(_s, at, keyword, 0, keyword.Length) != 0)
                    return false;
                int after = at + keyword.Length;
                return after < _s.Length && (char.IsWhiteSpace(_s[after]) || _s[after] == '(');
            }

            /// <summary>A block that starts a line takes the line's indentation with it.</summary>
            private static void TrimLineIndent(StringBuilder text)
            {
                int i = text.Length;
                while (i > 0 && (text[i - 1] == ' ' || text[i - 1] == '\t'))
                    i--;
                if (i == 0 || text[i - 1] == '\n')
                    text.Length = i;
            }

            /// <summary>A block that ends a line takes the line end with it.</summary>
            private void SkipLineEnd()
            {
                int i = _pos;
                while (i < _s.Length && (_s[i] == ' ' || _s[i] == '\t'))
                    i++;
                if (i < _s.Length && _s[i] == '\r')
                    i++;
                if (i < _s.Length && _s[i] == '\n')
                    _pos = i + 1;
            }

            private int ImplicitEnd(int i, int end)
            {
                while (i < end)
                {
                    while (i < end && (char.IsLetterOrDigit(_s[i]) || _s[i] == '_'))
                        i++;
                    if (i < end && (_s[i] == '(' || _s[i] == '['))
                    {
                        i = MatchClose(i, _s[i], _s[i] == '(' ? ')' : ']') + 1;
                        continue;
                    }
                    if (i + 1 < end && _s[i] == '.' && (char.IsLetter(_s[i + 1]) || _s[i + 1] == '_'))
                    {
                        i++;
                        continue;
                    }
                    break;
                }
                return i;
            }

            /// <summary>The index of the bracket that closes the one at <paramref name="open"/>.</summary>
            private int MatchClose(int open, char openChar, char closeChar)
            {
                int depth = 0;
                for (int i = open; i < _s.Length; i++)
                {
                    char c = _s[i];
                    if ((c == '"' || c == '\'') && openChar != '{')
                    {
                        i = SkipString(i);
                        continue;
                    }
                    if (c == openChar)
                        depth++;
                    else if (c == closeChar && --depth == 0)
                        return i;
                }
                throw new TemplateParsingException($"'{openChar}' at {open} is not closed.");
            }

            private int SkipString(int i)
            {
                char quote = _s[i];
                for (i++; i < _s.Length && _s[i] != quote; i++)
                {
                    if (_s[i] == '\\')
                        i++;
                }
                return i;
            }

            private void SkipWhiteSpace()
            {
                while (_pos < _s.Length && char.IsWhiteSpace(_s[_pos]))
                    _pos++;
            }

            private string ReadHeader()
            {
                SkipWhiteSpace();
                if (_pos >= _s.Length || _s[_pos] != '(')
                    throw new TemplateParsingException($"'(' expected at {_pos}.");
                int close = MatchClose(_pos, '(', ')');
                var header = _s.Substring(_pos + 1, close - _pos - 1);
                _pos = close + 1;
                return header;
            }

            private List<Part> ReadBody()
            {
                SkipWhiteSpace();
                if (_pos >= _s.Length || _s[_pos] != '{')
                    throw new TemplateParsingException($"'{{' expected at {_pos}.");
                int close = MatchClose(_pos, '{', '}');
                int start = _pos + 1, end = close;
                // The line break after '{' and the indentation before '}' are not output.
                int i = start;
                while (i < end && (_s[i] == ' ' || _s[i] == '\t' || _s[i] == '\r'))
                    i++;
                if (i < end && _s[i] == '\n')
                    start = i + 1;
                int j = end;
                while (j > start && (_s[j - 1] == ' ' || _s[j - 1] == '\t'))
                    j--;
                if (j > start && _s[j - 1] == '\n')
                    end = j;
                var parser = new TemplateParser(_s);
                var body = parser.ParseText(start, end, true);
                _pos = close + 1;
                return body;
            }

            private Part ParseIf()
            {
                var part = new IfPart();
                _pos += 3;
                part.Branches.Add(new KeyValuePair<RazorExpression, List<Part>>(RazorExpression.Parse(ReadHeader()), ReadBody()));
                while (true)
                {
                    int save = _pos;
                    SkipWhiteSpace();
                    if (!StartsWithWord("else"))
                    {
                        _pos = save;
                        return part;
                    }
                    _pos += 4;
                    SkipWhiteSpace();
                    if (StartsWithWord("if"))
                    {
                        _pos += 2;
                        part.Branches.Add(new KeyValuePair<RazorExpression, List<Part>>(RazorExpression.Parse(ReadHeader()), ReadBody()));
                        continue;
                    }
                    part.Else = ReadBody();
                    return part;
                }
            }

            private bool StartsWithWord(string word)
            {
                return string.CompareOrdinal(_s, _pos, word, 0, word.Length) == 0
                    && (_pos + word.Length >= _s.Length || !char.IsLetterOrDigit(_s[_pos + word.Length]));
            }

            private Part ParseForeach()
            {
                _pos += 8;
                var header = ReadHeader().Trim();
                int inAt = header.IndexOf(" in ", StringComparison.Ordinal);
                if (inAt < 0)
                    throw new TemplateParsingException($"foreach ({header}) is not 'item in items'.");
                var declaration = header.Substring(0, inAt).Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                return new ForeachPart
                {
                    Variable = declaration[declaration.Length - 1],
                    Source = RazorExpression.Parse(header.Substring(inAt + 4)),
                    Body = ReadBody(),
                };
            }

            private Part ParseCode()
            {
                _pos += 1;
                int close = MatchClose(_pos, '{', '}');
                var code = _s.Substring(_pos + 1, close - _pos - 1);
                _pos = close + 1;
                var part = new CodePart();
                foreach (var raw in SplitStatements(code))
                {
                    var statement = raw.Trim();
                    if (statement.Length == 0)
                        continue;
                    int eq = FindAssignment(statement);
                    if (eq < 0)
                        throw new TemplateParsingException($"Statement '{statement}' is not supported.");
                    var target = statement.Substring(0, eq).Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    part.Assignments.Add(new KeyValuePair<string, RazorExpression>(target[target.Length - 1], RazorExpression.Parse(statement.Substring(eq + 1))));
                    part.Declarations.Add(target.Length > 1);
                }
                return part;
            }

            private static IEnumerable<string> SplitStatements(string code)
            {
                var current = new StringBuilder();
                char quote = '\0';
                for (int i = 0; i < code.Length; i++)
                {
                    char c = code[i];
                    if (quote != '\0')
                    {
                        if (c == '\\' && i + 1 < code.Length)
                        {
                            current.Append(c).Append(code[++i]);
                            continue;
                        }
                        if (c == quote)
                            quote = '\0';
                    }
                    else if (c == '"' || c == '\'')
                    {
                        quote = c;
                    }
                    else if (c == ';')
                    {
                        yield return current.ToString();
                        current.Clear();
                        continue;
                    }
                    current.Append(c);
                }
                yield return current.ToString();
            }

            private static int FindAssignment(string statement)
            {
                for (int i = 0; i < statement.Length; i++)
                {
                    char c = statement[i];
                    if (c == '"' || c == '\'')
                        return -1;
                    if (c == '=' && (i + 1 >= statement.Length || statement[i + 1] != '=') && i > 0 && "!<>=".IndexOf(statement[i - 1]) < 0)
                        return i;
                }
                return -1;
            }
        }
    }

    public class TemplateParsingException : Exception
    {
        public TemplateParsingException(string message) : base(message)
        {
        }
    }
}

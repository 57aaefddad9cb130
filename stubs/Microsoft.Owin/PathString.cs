// Stand-in for Microsoft.Owin (Katana): PathString, QueryString and HostString, the parts of a request URL.
using System;
using System.Text;

namespace Microsoft.Owin
{
    public struct PathString : IEquatable<PathString>
    {
        public static readonly PathString Empty = new PathString(string.Empty);

        private readonly string _value;

        public PathString(string value)
        {
            if (!string.IsNullOrEmpty(value) && value[0] != '/')
            {
                throw new ArgumentException("The path in 'value' must start with '/'.", nameof(value));
            }
            _value = value;
        }

        public string Value => _value;

        public bool HasValue => !string.IsNullOrEmpty(_value);

        public string ToUriComponent()
        {
            if (!HasValue)
            {
                return string.Empty;
            }
            var builder = new StringBuilder();
            foreach (var b in Encoding.UTF8.GetBytes(_value))
            {
                var c = (char)b;
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || "-._~!$&'()*+,;=:@/".IndexOf(c) >= 0)
                {
                    builder.Append(c);
                }
                else
                {
                    builder.Append('%').Append(b.ToString("X2"));
                }
            }
            return builder.ToString();
        }

        public static PathString FromUriComponent(string uriComponent)
        {
            return new PathString(Uri.UnescapeDataString(uriComponent));
        }

        public bool StartsWithSegments(PathString other)
        {
            var value1 = Value ?? string.Empty;
            var value2 = other.Value ?? string.Empty;
            if (value1.StartsWith(value2, StringComparison.OrdinalIgnoreCase))
            {
                return value1.Length == value2.Length || value1[value2.Length] == '/';
            }
            return false;
        }

        public bool StartsWithSegments(PathString other, out PathString remaining)
        {
            var value1 = Value ?? string.Empty;
            var value2 = other.Value ?? string.Empty;
            if (value1.StartsWith(value2, StringComparison.OrdinalIgnoreCase) && (value1.Length == value2.Length || value1[value2.Length] == '/'))
            {
                remaining = new PathString(value1.Substring(value2.Length));
                return true;
            }
            remaining = Empty;
            return false;
        }

        public PathString Add(PathString other) => new PathString(Value + other.Value);

        public bool Equals(PathString other) => string.Equals(Value ?? string.Empty, other.Value ?? string.Empty, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => obj is PathString other && Equals(other);

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Value ?? string.Empty);

        public override string ToString() => ToUriComponent();

        public static bool operator ==(PathString left, PathString right) => left.Equals(right);

        public static bool operator !=(PathString left, PathString right) => !left.Equals(right);

        public static PathString operator +(PathString left, PathString right) => left.Add(right);
    }

    public struct QueryString : IEquatable<QueryString>
    {
        public static readonly QueryString Empty = new QueryString(string.Empty);

        private readonly string _value;

        public QueryString(string value)
        {
            _value = value;
        }

        public string Value => _value;

        public bool HasValue => !string.IsNullOrWhiteSpace(_value);

        public string ToUriComponent() => HasValue ? "?" + _value.Replace("#", "%23") : string.Empty;

        public static QueryString FromUriComponent(string uriComponent)
        {
            return new QueryString(string.IsNullOrEmpty(uriComponent) ? string.Empty : uriComponent.TrimStart('?'));
        }

        public bool Equals(QueryString other) => string.Equals(_value ?? string.Empty, other._value ?? string.Empty, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is QueryString other && Equals(other);

        public override int GetHashCode() => (_value ?? string.Empty).GetHashCode();

        public override string ToString() => ToUriComponent();

        public static bool operator ==(QueryString left, QueryString right) => left.Equals(right);

        public static bool operator !=(QueryString left, QueryString right) => !left.Equals(right);
    }

    public struct HostString : IEquatable<HostString>
    {
        private readonly string _value;

        public HostString(string value)
        {
            _value = value;
        }

        public string Value => _value;

        /// <summary>
        /// The host is returned exactly as stored. Katana's HostString.ToUriComponent also turns a
        /// non-ASCII host name into punycode and puts brackets around a bare IPv6 address; this
        /// stub does neither.
        /// </summary>
        public string ToUriComponent() => _value ?? string.Empty;

        public bool Equals(HostString other) => string.Equals(_value, other._value, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => obj is HostString other && Equals(other);

        public override int GetHashCode() => _value == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(_value);

        public override string ToString() => ToUriComponent();

        public static bool operator ==(HostString left, HostString right) => left.Equals(right);

        public static bool operator !=(HostString left, HostString right) => !left.Equals(right);
    }
}

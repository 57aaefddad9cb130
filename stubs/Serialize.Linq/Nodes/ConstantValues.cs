// Stand-in for the Serialize.Linq package (not served): constant values as invariant text, so that
// JSON date parsing or number widening cannot change them on the way; the constant's type tells how
// to read the text back. Collections (for Contains) carry one text per item.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Serialize.Linq.Nodes
{
    internal static class ConstantValues
    {
        public static bool IsScalar(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan)
                || type == typeof(Guid) || type == typeof(byte[]);
        }

        public static Type GetItemType(Type type)
        {
            if (type == typeof(string) || type == typeof(byte[]))
                return null;
            if (type.IsArray)
                return type.GetElementType();
            var enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? type
                : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable?.GetGenericArguments()[0];
        }

        public static bool IsCollection(Type type)
        {
            var item = GetItemType(type);
            return item != null && IsScalar(item);
        }

        public static bool IsSupported(Type type) => IsScalar(type) || IsCollection(type);

        public static string ToText(object value, Type type)
        {
            switch (value)
            {
                case null:
                    return null;
                case string s:
                    return s;
                case DateTime d:
                    return d.ToString("o", CultureInfo.InvariantCulture);
                case DateTimeOffset o:
                    return o.ToString("o", CultureInfo.InvariantCulture);
                case TimeSpan t:
                    return t.ToString("c", CultureInfo.InvariantCulture);
                case byte[] bytes:
                    return Convert.ToBase64String(bytes);
                case Enum e:
                    return Convert.ToString(Convert.ChangeType(e, Enum.GetUnderlyingType(e.GetType())), CultureInfo.InvariantCulture);
                case double d:
                    return d.ToString("R", CultureInfo.InvariantCulture);
                case float f:
                    return f.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        public static object FromText(string text, Type type)
        {
            if (text == null)
                return null;
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string))
                return text;
            if (type == typeof(DateTime))
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type == typeof(DateTimeOffset))
                return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type == typeof(TimeSpan))
                return TimeSpan.ParseExact(text, "c", CultureInfo.InvariantCulture);
            if (type == typeof(Guid))
                return Guid.Parse(text);
            if (type == typeof(byte[]))
                return Convert.FromBase64String(text);
            if (type == typeof(char))
                return text[0];
            if (type.IsEnum)
                return Enum.ToObject(type, Convert.ChangeType(text, Enum.GetUnderlyingType(type), CultureInfo.InvariantCulture));
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        public static string[] ToTexts(object value, Type type)
        {
            if (value == null)
                return null;
            var itemType = GetItemType(type);
            return ((IEnumerable)value).Cast<object>().Select(v => ToText(v, itemType)).ToArray();
        }

        public static object FromTexts(string[] texts, Type type)
        {
            if (texts == null)
                return null;
            var itemType = GetItemType(type);
            var array = Array.CreateInstance(itemType, texts.Length);
            for (int i = 0; i < texts.Length; i++)
                array.SetValue(FromText(texts[i], itemType), i);
            if (type.IsAssignableFrom(array.GetType()))
                return array;
            var list = typeof(List<>).MakeGenericType(itemType);
            if (type.IsAssignableFrom(list))
                return Activator.CreateInstance(list, array);
            return Activator.CreateInstance(type, array);
        }
    }
}

// Stand-in for the MsgPack.Cli package (not served): the formatters that give MsgPack.Cli's default
// layout on top of the served MessagePack package. A class packs as an array whose slots are its
// [MessagePackMember] ids (empty slots are nil; a class without ids packs its public members in name
// order), enums pack by name, DateTime and DateTimeOffset as MessagePack timestamps in UTC (MsgPack.Cli
// 1.0's defaults).
// Everything else (numbers, strings, arrays, lists, dictionaries) is the MessagePack package's own.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MessagePack;
using MessagePack.Formatters;
using MessagePack.Resolvers;
using MsgPack.Serialization;

namespace MsgPack
{
    public sealed class MemberIndexResolver : IFormatterResolver
    {
        public static readonly IFormatterResolver Instance = new MemberIndexResolver();

        private MemberIndexResolver()
        {
        }

        public IMessagePackFormatter<T> GetFormatter<T>()
        {
            return Cache<T>.Formatter;
        }

        private static class Cache<T>
        {
            public static readonly IMessagePackFormatter<T> Formatter =
                (IMessagePackFormatter<T>)Create(typeof(T)) ?? StandardResolver.Instance.GetFormatter<T>();
        }

        private static object Create(Type type)
        {
            if (type == typeof(DateTime))
                return new DateTimeFormatter();
            if (type == typeof(DateTimeOffset))
                return new DateTimeOffsetFormatter();
            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
                return Activator.CreateInstance(typeof(NullableFormatter<>).MakeGenericType(underlying));
            if (type.IsEnum)
                return Activator.CreateInstance(typeof(EnumNameFormatter<>).MakeGenericType(type));
            if (IsObjectType(type))
                return Activator.CreateInstance(typeof(ObjectFormatter<>).MakeGenericType(type));
            return null;
        }

        private static bool IsObjectType(Type type)
        {
            if (type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || type.IsArray || type.IsInterface || type.IsAbstract)
                return false;
            if (ObjectFormatterMembers.HasMemberIds(type))
                return true;
            if (typeof(IEnumerable).IsAssignableFrom(type) || type.IsGenericType)
                return false;
            var assembly = type.Assembly;
            return assembly != typeof(object).Assembly && !assembly.GetName().Name.StartsWith("System", StringComparison.Ordinal);
        }

        /// <summary>
        /// Reads a timestamp; an integer (older MsgPack.Cli layouts) is either Unix milliseconds or
        /// DateTime.ToBinary(), told apart by size.
        /// </summary>
        private static DateTime ReadUtc(ref MessagePackReader reader)
        {
            if (reader.NextMessagePackType != MessagePackType.Integer)
                return reader.ReadDateTime();
            long value = reader.ReadInt64();
            return Math.Abs(value) < 253402300800000L
                ? DateTimeOffset.FromUnixTimeMilliseconds(value).UtcDateTime
                : DateTime.FromBinary(value).ToUniversalTime();
        }

        private sealed class DateTimeFormatter : IMessagePackFormatter<DateTime>
        {
            public void Serialize(ref MessagePackWriter writer, DateTime value, MessagePackSerializerOptions options)
            {
                writer.Write(value.ToUniversalTime());
            }

            public DateTime Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
            {
                return ReadUtc(ref reader);
            }
        }

        private sealed class DateTimeOffsetFormatter : IMessagePackFormatter<DateTimeOffset>
        {
            public void Serialize(ref MessagePackWriter writer, DateTimeOffset value, MessagePackSerializerOptions options)
            {
                writer.Write(value.UtcDateTime);
            }

            public DateTimeOffset Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
            {
                return new DateTimeOffset(ReadUtc(ref reader), TimeSpan.Zero);
            }
        }

        private sealed class NullableFormatter<T> : IMessagePackFormatter<T?> where T : struct
        {
            public void Serialize(ref MessagePackWriter writer, T? value, MessagePackSerializerOptions options)
            {
                if (value.HasValue)
                    options.Resolver.GetFormatterWithVerify<T>().Serialize(ref writer, value.Value, options);
                else
                    writer.WriteNil();
            }

            public T? Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
            {
                if (reader.TryReadNil())
                    return null;
                return options.Resolver.GetFormatterWithVerify<T>().Deserialize(ref reader, options);
            }
        }

        private sealed class EnumNameFormatter<T> : IMessagePackFormatter<T> where T : struct
        {
            public void Serialize(ref MessagePackWriter writer, T value, MessagePackSerializerOptions options)
            {
                writer.Write(value.ToString());
            }

            public T Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
            {
                if (reader.NextMessagePackType == MessagePackType.String)
                    return (T)Enum.Parse(typeof(T), reader.ReadString());
                return (T)Enum.ToObject(typeof(T), reader.ReadInt64());
            }
        }

        private delegate void WriteValue(ref MessagePackWriter writer, object value, MessagePackSerializerOptions options);

        private delegate object ReadValue(ref MessagePackReader reader, MessagePackSerializerOptions options);

        private static class ValueIO<TValue>
        {
            public static void Write(ref MessagePackWriter writer, object value, MessagePackSerializerOptions options)
            {
                options.Resolver.GetFormatterWithVerify<TValue>().Serialize(ref writer, (TValue)value, options);
            }

            public static object Read(ref MessagePackReader reader, MessagePackSerializerOptions options)
            {
                return options.Resolver.GetFormatterWithVerify<TValue>().Deserialize(ref reader, options);
            }
        }

        private sealed class ObjectFormatterMember
        {
            public MemberInfo Member;
            public Type Type;
            public WriteValue Write;
            public ReadValue Read;

            public object GetValue(object target) =>
                Member is PropertyInfo p ? p.GetValue(target) : ((FieldInfo)Member).GetValue(target);

            public void SetValue(object target, object value)
            {
                if (Member is PropertyInfo p)
                {
                    if (p.CanWrite)
                        p.SetValue(target, value);
                }
                else
                {
                    ((FieldInfo)Member).SetValue(target, value);
                }
            }
        }

        private static class ObjectFormatterMembers
        {
            private const BindingFlags Flags = BindingFlags.Public | BindingFlags.Instance;

            public static bool HasMemberIds(Type type) =>
                type.GetProperties(Flags).Cast<MemberInfo>().Concat(type.GetFields(Flags))
                    .Any(m => m.IsDefined(typeof(MessagePackMemberAttribute), true));

            /// <summary>The members by their slot in the packed array.</summary>
            public static ObjectFormatterMember[] Get(Type type)
            {
                var members = type.GetProperties(Flags).Where(p => p.GetIndexParameters().Length == 0 && p.CanRead)
                    .Cast<MemberInfo>().Concat(type.GetFields(Flags)).ToList();
                var slots = new List<KeyValuePair<int, MemberInfo>>();
                if (HasMemberIds(type))
                {
                    foreach (var m in members)
                    {
                        var attribute = m.GetCustomAttribute<MessagePackMemberAttribute>(true);
                        if (attribute != null)
                            slots.Add(new KeyValuePair<int, MemberInfo>(attribute.Id, m));
                    }
                }
                else
                {
                    var writable = members.Where(m => !(m is PropertyInfo p) || p.CanWrite)
                        .OrderBy(m => m.Name, StringComparer.Ordinal).ToList();
                    for (int i = 0; i < writable.Count; i++)
                        slots.Add(new KeyValuePair<int, MemberInfo>(i, writable[i]));
                }

                var result = new ObjectFormatterMember[slots.Count == 0 ? 0 : slots.Max(s => s.Key) + 1];
                foreach (var slot in slots)
                {
                    var memberType = slot.Value is PropertyInfo p ? p.PropertyType : ((FieldInfo)slot.Value).FieldType;
                    var io = typeof(ValueIO<>).MakeGenericType(memberType);
                    result[slot.Key] = new ObjectFormatterMember
                    {
                        Member = slot.Value,
                        Type = memberType,
                        Write = (WriteValue)Delegate.CreateDelegate(typeof(WriteValue), io.GetMethod("Write")),
                        Read = (ReadValue)Delegate.CreateDelegate(typeof(ReadValue), io.GetMethod("Read")),
                    };
                }
                return result;
            }
        }

        private sealed class ObjectFormatter<T> : IMessagePackFormatter<T>
        {
            private static readonly ObjectFormatterMember[] Members = ObjectFormatterMembers.Get(typeof(T));

            public void Serialize(ref MessagePackWriter writer, T value, MessagePackSerializerOptions options)
            {
                if (value == null)
                {
                    writer.WriteNil();
                    return;
                }
                writer.WriteArrayHeader(Members.Length);
                foreach (var member in Members)
                {
                    if (member == null)
                        writer.WriteNil();
                    else
                        member.Write(ref writer, member.GetValue(value), options);
                }
            }

            public T Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
            {
                if (reader.TryReadNil())
                    return default(T);
                object target = Activator.CreateInstance(typeof(T), true);
                if (reader.NextMessagePackType == MessagePackType.Map)
                {
                    // MsgPack.Cli also reads a map keyed by member names.
                    int count = reader.ReadMapHeader();
                    for (int i = 0; i < count; i++)
                    {
                        var name = reader.ReadString();
                        var member = Members.FirstOrDefault(m => m != null && m.Member.Name == name);
                        if (member == null)
                            reader.Skip();
                        else
                            member.SetValue(target, member.Read(ref reader, options));
                    }
                }
                else
                {
                    int count = reader.ReadArrayHeader();
                    for (int i = 0; i < count; i++)
                    {
                        var member = i < Members.Length ? Members[i] : null;
                        if (member == null || reader.IsNil && member.Type.IsValueType && Nullable.GetUnderlyingType(member.Type) == null)
                            reader.Skip();
                        else
                            member.SetValue(target, member.Read(ref reader, options));
                    }
                }
                return (T)target;
            }
        }
    }
}

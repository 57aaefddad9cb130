using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using MsgPack.Serialization;
using Newtonsoft.Json;
using ProtoBuf;
using ProtoBuf.Meta;

namespace Telvevan.Core.Messaging
{
	/// <summary>
	/// Serializes a message to bytes and back. Encodings holds one of each kind by name
	/// ("MsgPack", "Protobuf", "Json"; names ignore case).
	/// </summary>
	public abstract class BinaryEncoding<T>
	{
		public const string MsgPack = "MsgPack";
		public const string Protobuf = "Protobuf";
		public const string Json = "Json";

		public static IReadOnlyDictionary<string, BinaryEncoding<T>> Encodings { get; } =
			new Dictionary<string, BinaryEncoding<T>>(StringComparer.OrdinalIgnoreCase)
			{
				{ MsgPack, new MsgPackEncoding() },
				{ Protobuf, new ProtobufEncoding() },
				{ Json, new JsonEncoding() },
			};

		public abstract byte[] GetBytes(T message);

		public abstract T GetMessage(byte[] bytes);

		private class MsgPackEncoding : BinaryEncoding<T>
		{
			public override byte[] GetBytes(T message)
			{
				using (var ms = new MemoryStream())
				{
					MessagePackSerializer.Get<T>().Pack(ms, message);
					return ms.ToArray();
				}
			}

			public override T GetMessage(byte[] bytes)
			{
				using (var ms = new MemoryStream(bytes))
				{
					return MessagePackSerializer.Get<T>().Unpack(ms);
				}
			}
		}

		/// <summary>
		/// The message classes derive from one another without [ProtoContract]/[ProtoInclude] of
		/// their own, so each T gets its own model holding every [ProtoMember] of T and its bases.
		/// </summary>
		private class ProtobufEncoding : BinaryEncoding<T>
		{
			private static readonly Lazy<TypeModel> Model = new Lazy<TypeModel>(() =>
			{
				var model = RuntimeTypeModel.Create();
				var meta = model.Add(typeof(T), false);
				foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
				{
					var member = property.GetCustomAttributes(typeof(ProtoMemberAttribute), true).OfType<ProtoMemberAttribute>().FirstOrDefault();
					if (member != null)
					{
						meta.Add(member.Tag, property.Name);
					}
				}
				return model;
			});

			public override byte[] GetBytes(T message)
			{
				using (var ms = new MemoryStream())
				{
					Model.Value.Serialize(ms, message);
					return ms.ToArray();
				}
			}

			public override T GetMessage(byte[] bytes)
			{
				using (var ms = new MemoryStream(bytes))
				{
					return (T)Model.Value.Deserialize(ms, null, typeof(T));
				}
			}
		}

		private class JsonEncoding : BinaryEncoding<T>
		{
			public override byte[] GetBytes(T message) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));

			public override T GetMessage(byte[] bytes) => JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(bytes));
		}
	}
}

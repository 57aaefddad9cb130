using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;

namespace Telvevan.Core
{
    /// <summary>
    /// 专门用于类的复制
    /// </summary>
    public class CopyHelper
    {
        /// <summary>
        /// 使用xml序列化技术进行深度复制
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="t"></param>
        /// 属性或字段返回数组、只读集合，或实现 IEnumerable 的属性。
        /// 类必须具有无参数的公共构造函数。
        /// 类必须为 public。
        /// 要序列化的所有对象类型（包括将序列化但位于程序集中其他位置的对象的类型）必须在 XmlSerializer 构造函数的 extraTypes 参数中显式指定。
        /// 备注 将对象图序列化并保存到 XML 文档中时，XmlSerializer 只处理公共成员和字段。 如果要在序列化的图形中包含非公共数据，请使用 BinaryFormatter 或 SoapFormatter。
        /// <returns>复制对象</returns>
        public static T XmlDeepCopy<T>(T t)
        {
            //创建xml序列化对象
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
            //创建内存流MemoryStream
            using (MemoryStream stream = new MemoryStream())
            {
                //序列化
                xmlSerializer.Serialize(stream, t);
                // 序列化后流位置在末尾，必须先回到开头才能反序列化。
                stream.Seek(0, SeekOrigin.Begin);
                //返回反序列化对象
                return (T)xmlSerializer.Deserialize(stream);
            }
        }


        /// <summary>
        /// 使用二进制序列化技术实现对象的深度复制
        /// </summary>
        /// <typeparam name="T">需要复制的类型</typeparam>
        /// <param name="t">需要复制的对象</param>
        /// <returns>复制对象</returns>
        public static T BinaryDeepCopy<T>(T t)
        {
            BinaryFormatter binaryFormatter = new BinaryFormatter();
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // BinaryFormatter requires every type in the object graph to be marked
                // Serializable; otherwise Serialize throws.
                binaryFormatter.Serialize(memoryStream, t);
                memoryStream.Seek(0, SeekOrigin.Begin);
                return (T)binaryFormatter.Deserialize(memoryStream);
            }
        }

        /// <summary>
        /// 使用json序列化
        /// 特点:方便快捷
        /// 缺点:浪费资源
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="t"></param>
        /// <returns></returns>
        public static T JsonDeepCopy<T>(T t)
        {
            // Copies only what the JSON helper serializes, so members that are not serialized come
            // back with their default values.
            return JsonHelper.DeserializeObject<T>(JsonHelper.SerializeObject<T>(t));
        }
    }
}

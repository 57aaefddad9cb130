/*
 * Defines a message entity for the sendMessage table. Each property wraps a private field with no
 * checks, ID is the key, and Content can hold any object.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Telvevan.Core.Data
{
    /// <summary>
    /// 大屏消息格式Entity
    /// </summary>
    [Table("sendMessage")]
    public class SendMessages
    {
        private int _id;
        private string _fromName;
        private string _toName;
        private string _messageType;
        private string _title;
        /// <summary>
        /// Content is typed as object, so storing or serializing it depends on the runtime type
        /// that is assigned.
        /// </summary>
        private object _content;
        /// <summary>
        /// As a DateTime value, this holds DateTime.MinValue until it is set.
        /// </summary>
        private DateTime _createAt;

        /// <summary>
        /// Int32 OM生成;
        /// </summary>
        [Key]
        public int ID { get => _id; set => _id = value; }
        /// <summary>
        /// 发送者唯一标识
        /// </summary>
        public string FromName { get => _fromName; set => _fromName = value; }
        /// <summary>
        /// 接收者唯一标识
        /// </summary>
        public string ToName { get => _toName; set => _toName = value; }
        /// <summary>
        /// 消息种类
        /// </summary>
        public string MessageType { get => _messageType; set => _messageType = value; }
        /// <summary>
        /// 消息Title
        /// </summary>
        public string Title { get => _title; set => _title = value; }
        /// <summary>
        /// 消息实体
        /// </summary>
        public object Content { get => _content; set => _content = value; }
        /// <summary>
        /// 消息创建时间
        /// </summary>
        public DateTime CreateAt { get => _createAt; set => _createAt = value; }
    }
}

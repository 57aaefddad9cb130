/*
 * Defines the entry exchanged with a calling queue service and a proxy that adds entries to it and
 * drains it. Queue sends one CallingItem as the body, and Dequeue posts an empty body and gets
 * back a list of items. Both go through the base PostInternal helper, and their routes are fixed
 * constants.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Client
{
    /// <summary>
    /// Plain data carrier with settable properties only and no validation, so any field may be null
    /// when sent or received.
    /// </summary>
    public class CallingItem
    {
        /// <summary>
        /// 呼叫队列新产生的一条记录的唯一标识，由设备端生成
        /// </summary>
        public string EventId
        {
            get;
            set;
        }

        /// <summary>
        /// 呼叫序列中产生的新病人姓名
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// 呼叫序列中产生的新病人Code
        /// </summary>
        public String Code
        {
            get;
            set;
        }

        /// <summary>
        /// 事件发送者的Worklist的唯一标识
        /// </summary>
        public string WorklistUid
        {
            get;
            set;
        }

        /// <summary>
        /// 呼叫队列的内容
        /// </summary>
        public string Content
        {
            get;
            set;
        }

        public string Location
        {
            get;
            set;
        }

        public string Contact
        {
            get;
            set;
        }

        public string CheckinNo
        {
            get;
            set;
        }

        /// <summary>
        /// 时间戳
        /// </summary>
        public DateTimeOffset? TimeStamp
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Routes are compile-time constants under api/calling, joined to Url with "//", which gives
    /// Url//api/calling/queue.
    /// </summary>
    public class HISCallingServiceProxy : DataServiceProxy, IHISCallingServiceProxy
    {
        private const string action_queue = "api/calling/queue";
        private const string action_dequeue = "api/calling/dequeue";

        public HISCallingServiceProxy(IWebClient http, IServiceManager serviceManager) : base(http, serviceManager)
        {
        }

        /// <summary>
        /// Posts with a null body and returns the list of entries the server sends back.
        /// </summary>
        public async Task<IEnumerable<CallingItem>> Dequeue()
        {
            string url = this.Url + "//" + HISCallingServiceProxy.action_dequeue;

            return await PostInternal<IEnumerable<CallingItem>, object>(url, null);
        }       

        /// <summary>
        /// Sends one item as the body and returns the server's boolean answer.
        /// </summary>
        public async Task<bool> Queue(CallingItem item)
        {
            string url = this.Url + "//" + HISCallingServiceProxy.action_queue;

            return await PostInternal<bool, CallingItem>(url, item);
        }

        /// <summary>
        /// The body is empty because this proxy holds no timer, connection or other state of its
        /// own to release.
        /// </summary>
        public void Stop()
        {
        }
    }
}

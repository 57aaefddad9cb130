namespace Telvevan.FibroViewLite.Client
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Net.Sockets;
    using System.Threading.Tasks;

    /// <summary>
    /// 外部医疗系统推送病人信息
    /// </summary>
    public interface IHISCallingService
    {
        /// <summary>
        /// 病人信息入队列
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        Task<bool> Queue(CallingItem item);

        /// <summary>
        /// 病人信息出队列
        /// </summary>
        /// <returns></returns>
        Task<IEnumerable<CallingItem>> Dequeue();

        /// <summary>
        /// Synchronous, so it can be called during shutdown without awaiting.
        /// </summary>
        void Stop();
    }
}

using System;

namespace Telvevan.Core
{
    /// <summary>
    /// Message to send to a client
    /// </summary>
    /// <typeparam name="TMessageData">Type of the message data</typeparam>
    public class UserMessageData<TMessageData>
    {
        /// <summary>
        /// User to send the message to
        /// </summary>
        public UserInfo UserInfo { get; set; }

        /// <summary>
        /// Content of the message
        /// </summary>
        public TMessageData MessgaeData { get; set; }
    }
}

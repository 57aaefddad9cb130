namespace Telvevan.FsConnect.OpenAPI.Connectivity
{
    using System.Collections.Generic;
    

    /// <summary>
    /// Message Handler Manager
    /// </summary>
    public interface IMessageHandlerManager
    {
        /// <summary>
        /// Gets the message handler with the id.
        /// </summary>
        /// <param name="id">The unique id of message handler.</param>
        /// <returns>IMessageHandler.</returns>
        IMessageHandler Get(string id);

        /// <summary>
        /// Gets all message handlers.
        /// </summary>
        /// <returns>IReadOnlyList&lt;IMessageHandler&gt;.</returns>
        IEnumerable<IMessageHandler> GetAll();

        /// <summary>
        /// Adds the specified handler.
        /// </summary>
        /// <param name="handler">The handler.</param>
        void Add(IMessageHandler handler);

        /// <summary>
        /// Adds a new handler of the given type, replacing any handler with the same id.
        /// </summary>
        /// <typeparam name="TMessageHandler">The type of the message handler.</typeparam>
        void Add<TMessageHandler>() where TMessageHandler : IMessageHandler, new();

        /// <summary>
        /// Removes the specified handler.
        /// </summary>
        /// <param name="handler">The handler.</param>
        void Remove(IMessageHandler handler);
    }
}

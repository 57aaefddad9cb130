using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Middlewares.Session
{
    /// <summary>
    /// Where SessionMiddleware keeps the properties of each session, by session id.
    /// </summary>
    public interface ISessionStore
    {
        /// <summary>
        /// The stored properties, or null when no session has this id.
        /// </summary>
        Task<IEnumerable<KeyValuePair<string, object>>> FindById(string sessionId);

        Task<bool> Add(string sessionId, DateTime? expires, IEnumerable<KeyValuePair<string, object>> properties);

        Task<bool> Update(string sessionId, DateTime? expires, IEnumerable<KeyValuePair<string, object>> properties);

        Task<bool> Delete(string sessionId);
    }
}

namespace Telvevan.Core.Session
{
    /// <summary>
    /// Keys are plain strings shared by both overload families, so SaveSession&lt;T&gt; and
    /// SaveSession(typeof(T).Name, obj) address the same entry.
    /// </summary>
    public interface ISessionStore
    {
        /// <summary>
        /// Save the session object with a property name of T
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sessionObj"></param>
        void SaveSession<T>(T sessionObj);

        /// <summary>
        /// Get the session of the type name
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        T GetSession<T>();

        /// <summary>
        /// Save the session based on a key and an object 
        /// </summary>
        /// <param name="key"></param>
        /// <param name="sessionObj"></param>
        void SaveSession(string key, object sessionObj);

        /// <summary>
        /// Get the session based on a key
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <returns></returns>
        T GetSession<T>(string key);

        /// <summary>
        /// Clears the session with the generic type
        /// </summary>
        /// <typeparam name="T"></typeparam>
        void Clear<T>();

        /// <summary>
        /// Clear the session item with a key value
        /// </summary>
        /// <param name="key"></param>
        void Clear(string key);

        /// <summary>
        /// Removes every entry at once, including those saved by type name and by explicit key.
        /// </summary>
        void Clear();
    }
}

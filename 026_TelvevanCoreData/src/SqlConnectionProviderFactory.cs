/*
 * Keeps one static map, shared by the whole process, from database type to provider. AddProvider
 * registers a provider, and Create later looks it up.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Telvevan.Core.Data
{
    public class SqlConnectionProviderFactory
    {
        private static Dictionary<DbType, IDBProvider> _dic = new Dictionary<DbType, IDBProvider>();

        public static IDBProvider Create(DbType type)
        {
            IDBProvider provider;
            // A type that was never registered throws NotSupportedException; Create never returns
            // null.
            if (_dic.TryGetValue(type, out provider))
            {
                return provider;
            }
            throw new NotSupportedException(string.Format("{0} is not supported", type));
        }

        public static void AddProvider(DbType type, IDBProvider provider)
        {
            // A second registration for the same type is ignored silently, and the first provider
            // stays in place.
            if (!_dic.ContainsKey(type))
            {
                _dic.Add(type, provider);
            }
        }
    }
}

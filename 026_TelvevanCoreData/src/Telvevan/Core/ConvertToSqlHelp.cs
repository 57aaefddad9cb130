/*
 * Builds a parameterised INSERT statement for a model type by reflecting over its properties and
 * reading Dapper.Contrib attributes. Writable properties, key properties and computed properties
 * are each worked out once per type and cached in static thread-safe dictionaries.
 * ModelConvertToSql chooses which columns to emit from those caches. The column list and the
 * "@Name" parameter list come from the same ordered list, so each column lines up with its
 * parameter. It only builds text: the caller supplies the table name and runs the SQL with a
 * parameter object whose member names match.
 */
using Dapper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Telvevan.Core
{
    public class ConvertToSqlHelp
    {
        /// <summary>
        /// Caches are keyed by the type handle, shared across calls and threads. A race can compute
        /// the same entry twice, but the indexer simply overwrites it with an equal result.
        /// </summary>
        private static readonly ConcurrentDictionary<RuntimeTypeHandle, IEnumerable<PropertyInfo>> KeyProperties = new ConcurrentDictionary<RuntimeTypeHandle, IEnumerable<PropertyInfo>>();
        private static readonly ConcurrentDictionary<RuntimeTypeHandle, IEnumerable<PropertyInfo>> TypeProperties = new ConcurrentDictionary<RuntimeTypeHandle, IEnumerable<PropertyInfo>>();
        private static readonly ConcurrentDictionary<RuntimeTypeHandle, IEnumerable<PropertyInfo>> ComputedProperties = new ConcurrentDictionary<RuntimeTypeHandle, IEnumerable<PropertyInfo>>();

        public static string ModelConvertToSql<T>(string tableName, bool isExceptPrimaryKey = true)
        {
            var type = typeof(T);
            var keyFields = new StringBuilder(null);
            var valueFields = new StringBuilder(null);

            //key fields 
            var allProperties = TypePropertiesCache(type);//all properties
            var keyProperties = KeyPropertiesCache(type).ToList(); //red by [key]
            var computedProperties = ComputedPropertiesCache(type).ToList(); //red by [Computed]

            var exceptProperties = new List<PropertyInfo>();
            if (isExceptPrimaryKey)
            {
                // Except compares PropertyInfo objects. This works because the key and computed
                // lists are filtered from the same cached array as allProperties. If every
                // property is excluded, the result is "INSERT INTO t () values ()".
                exceptProperties = allProperties.Except(keyProperties.Union(computedProperties)).ToList();
            }
            else
            {
                 exceptProperties = allProperties.Except(computedProperties).ToList();
            }

            for (var i = 0; i < exceptProperties.Count; i++)
            {
                var property = exceptProperties[i];
                keyFields.Append(property.Name);
                if (i < exceptProperties.Count - 1)
                {
                    keyFields.Append(", ");
                }
            }

            //value fields
            for (var i = 0; i < exceptProperties.Count; i++)
            {
                var property = exceptProperties[i];
                valueFields.AppendFormat("@{0}", property.Name);
                if (i < exceptProperties.Count - 1)
                {
                    valueFields.Append(", ");
                }
            }

            return string.Format("INSERT INTO {0} ({1}) values ({2})", tableName, keyFields, valueFields);
        }

        /// <summary>
        /// Returns a fresh list each time, so callers can change it without touching the cached
        /// array. Properties marked [Write(false)] are left out here and therefore never reach the
        /// key, computed or column lists.
        /// </summary>
        private static List<PropertyInfo> TypePropertiesCache(Type type)
        {
            IEnumerable<PropertyInfo> pis;
            if (TypeProperties.TryGetValue(type.TypeHandle, out pis))
            {
                return pis.ToList();
            }

            var properties = type.GetProperties().Where(IsWriteable).ToArray();
            TypeProperties[type.TypeHandle] = properties;
            return properties.ToList();
        }

        /// <summary>
        /// Uses properties with Dapper.Contrib's [Key]. If there are none, it falls back to a
        /// property named "id" in any letter case, unless that property carries [ExplicitKey]. The
        /// cached entry may therefore be empty.
        /// </summary>
        private static List<PropertyInfo> KeyPropertiesCache(Type type)
        {
            IEnumerable<PropertyInfo> pis;
            if (KeyProperties.TryGetValue(type.TypeHandle, out pis))
            {
                return pis.ToList();
            }

            var allProperties = TypePropertiesCache(type);
            var keyProperties = allProperties.Where(p => p.GetCustomAttributes(true).Any(a => a is Dapper.Contrib.Extensions.KeyAttribute)).ToList();

            if (keyProperties.Count == 0)
            {
                var idProp = allProperties.Find(p => string.Equals(p.Name, "id", StringComparison.CurrentCultureIgnoreCase));
                if (idProp != null && !idProp.GetCustomAttributes(true).Any(a => a is Dapper.Contrib.Extensions.ExplicitKeyAttribute))
                {
                    keyProperties.Add(idProp);
                }
            }

            KeyProperties[type.TypeHandle] = keyProperties;
            return keyProperties;
        }

        private static List<PropertyInfo> ComputedPropertiesCache(Type type)
        {
            IEnumerable<PropertyInfo> pi;
            if (ComputedProperties.TryGetValue(type.TypeHandle, out pi))
            {
                return pi.ToList();
            }

            var computedProperties = TypePropertiesCache(type).Where(p => p.GetCustomAttributes(true).Any(a => a is Dapper.Contrib.Extensions.ComputedAttribute)).ToList();

            ComputedProperties[type.TypeHandle] = computedProperties;
            return computedProperties;
        }

        /// <summary>
        /// Only a single [Write] attribute decides the result. With no attribute, or with more than
        /// one, the property counts as writable.
        /// </summary>
        private static bool IsWriteable(PropertyInfo pi)
        {
            var attributes = pi.GetCustomAttributes(typeof(Dapper.Contrib.Extensions.WriteAttribute), false).AsList();
            if (attributes.Count != 1) return true;

            var writeAttribute = (Dapper.Contrib.Extensions.WriteAttribute)attributes[0];
            return writeAttribute.Write;
        }

    }
}

// Stand-in for the MicroOrm.Dapper.Repositories package (not served): the properties of a class that
// can be columns (writable, of a value type, string or byte[]).
using System;
using System.Linq;
using System.Reflection;

namespace MicroOrm.Dapper.Repositories.Extensions
{
    public static class TypeExtensions
    {
        public static PropertyInfo[] FindClassPrimitiveProperties(this Type objectType)
        {
            return objectType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanWrite && p.GetIndexParameters().Length == 0
                    && (p.PropertyType.IsValueType || p.PropertyType == typeof(string) || p.PropertyType == typeof(byte[])))
                .ToArray();
        }
    }
}

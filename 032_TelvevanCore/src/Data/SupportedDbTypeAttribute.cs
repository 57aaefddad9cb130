using System;
using System.Collections.Generic;
using System.Reflection;

namespace Telvevan.Core.Data
{
    public class SupportedDbTypeAttribute : Attribute
    {
        /// <summary>
        /// Names of the DbType fields marked with this attribute, in reflection order.
        /// </summary>
        public IEnumerable<object> GetSupportedDbTypes()
        {
            var publiceMembers = typeof(DbType).GetFields();
            foreach (var dbType in publiceMembers)
            {
                var customeAttribute = dbType.GetCustomAttribute<SupportedDbTypeAttribute>();
                if (customeAttribute != null)
                {
                    yield return dbType.Name;
                }
            }
        }
    }
}

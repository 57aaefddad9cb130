/*
 * Marks fields of DbType as supported and lists the names of the fields carrying this attribute.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Telvevan.Core.Data
{
    public class SupportedDbTypeAttribute : Attribute
    {
        public IEnumerable<object> GetSupportedDbTypes()
        {
            // GetFields returns only public fields.
            var publicMembers = typeof(DbType).GetFields();
            foreach (var dbType in publicMembers)
            {
                var customAttribute = dbType.GetCustomAttribute<SupportedDbTypeAttribute>();
                if (customAttribute != null)
                {
                    // This yields field names as strings, even though the sequence is typed as
                    // object. It runs lazily, on each enumeration.
                    yield return dbType.Name;
                }
            }
        }
    }
}

// Stand-in for the MicroOrm.Dapper.Repositories package (not served): a mapped property and its
// column ([Column] name, else the property name).
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;

namespace MicroOrm.Dapper.Repositories.SqlGenerator
{
    public class SqlPropertyMetadata
    {
        public SqlPropertyMetadata(PropertyInfo propertyInfo)
        {
            PropertyInfo = propertyInfo;
            ColumnName = propertyInfo.GetCustomAttribute<ColumnAttribute>()?.Name ?? propertyInfo.Name;
        }

        public PropertyInfo PropertyInfo { get; }

        public string PropertyName => PropertyInfo.Name;

        public string ColumnName { get; }
    }
}

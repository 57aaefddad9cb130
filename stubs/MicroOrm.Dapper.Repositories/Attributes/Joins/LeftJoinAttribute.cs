// Stand-in for the MicroOrm.Dapper.Repositories package (not served): [LeftJoin(table, key,
// externalKey)] on a navigation property: the included rows come from table, joined on
// ownTable.key = table.externalKey.
using System;

namespace MicroOrm.Dapper.Repositories.Attributes.Joins
{
    [AttributeUsage(AttributeTargets.Property)]
    public abstract class JoinAttributeBase : Attribute
    {
        protected JoinAttributeBase(string tableName, string key, string externalKey)
        {
            TableName = tableName;
            Key = key;
            ExternalKey = externalKey;
        }

        public string TableName { get; }

        public string Key { get; }

        public string ExternalKey { get; }

        internal abstract string JoinKeyword { get; }
    }

    public sealed class LeftJoinAttribute : JoinAttributeBase
    {
        public LeftJoinAttribute(string tableName, string key, string externalKey)
            : base(tableName, key, externalKey)
        {
        }

        internal override string JoinKeyword => "LEFT JOIN";
    }
}

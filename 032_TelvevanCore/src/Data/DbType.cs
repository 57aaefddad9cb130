/*
 * Names the database kinds a provider reports, maps many alternate spellings onto the same
 * numbers, and marks SQLite and MySQL with an empty SupportedDbType attribute.
 */
using Telvevan.FSConnect.Localization;
using System;

namespace Telvevan.Core.Data
{
    /// <summary>
    /// A marker with no members that may only be placed on fields, which here are enum members.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class SupportedDbType : Attribute
    {
    }

    public enum DbType
    {
        [LocalizedDescription("Connectivity_Field_Undefined", typeof(Resources))]
        Undefined = 0,

        SQLServer = 1,

        [SupportedDbTypeAttribute]
        SQLite = 2,

        [SupportedDbTypeAttribute]
        MySQL = 3,

        Oracle = 4,

        Postgres = 5,

        // Names callers use for the members above.
        [LocalizedDescription("Connectivity_Field_Undefined", typeof(Resources))]
        NotDefined = Undefined,
        [LocalizedDescription("Connectivity_Field_Undefined", typeof(Resources))]
        Unknown = Undefined,
        Sql = SQLServer,
        MSSQL = SQLServer,
        SqlServer = SQLServer,
        Sqlite = SQLite,
        SqlLite = SQLite,
        sqlite = SQLite,
        MySql = MySQL,
        Mysql = MySQL,
        mySql = MySQL,
        MYSQL = MySQL,
        MySQL5 = MySQL
    }
}

/*
 * Checks two data-layer helpers: the INSERT statement that is built from a model type's
 * properties, and the provider factory's registry keyed by database type.
 */
using System;
using Telvevan.Core.Data.MySql;
using Telvevan.Core.Data.Sqlite;
using Xunit;

namespace Telvevan.Core.Data.Tests
{
    public class HelperTests
    {
        [Fact]
        public void ModelConvertToSql_SkipsComputedAndOptionallyTheKey()
        {
            // Dictionary: ID is the key by name, Items is [Computed] (the migration job's call passes false).
            Assert.Equal("INSERT INTO fsconnect_dictionary (ExternalID, Name, DisplayName, Description, Ts) values (@ExternalID, @Name, @DisplayName, @Description, @Ts)",
                ConvertToSqlHelp.ModelConvertToSql<Dictionary>("fsconnect_dictionary"));
            // Passing false keeps the key column ID, while Items is still left out of both the
            // column list and the parameter list.
            Assert.Equal("INSERT INTO fsconnect_dictionary (ID, ExternalID, Name, DisplayName, Description, Ts) values (@ID, @ExternalID, @Name, @DisplayName, @Description, @Ts)",
                ConvertToSqlHelp.ModelConvertToSql<Dictionary>("fsconnect_dictionary", false));
        }

        [Fact]
        public void ProviderFactory_FirstRegistrationWins_AndAnUnknownTypeThrows()
        {
            var sqlite = new SQLiteDBProvider("Data Source=a");
            SqlConnectionProviderFactory.AddProvider(DbType.SQLite, sqlite);
            // A second registration under SQLite is ignored, so Create still hands back the "Data
            // Source=a" instance.
            SqlConnectionProviderFactory.AddProvider(DbType.SQLite, new SQLiteDBProvider("Data Source=b"));
            SqlConnectionProviderFactory.AddProvider(DbType.MySql, new MySqlDBProvider("server=x"));

            Assert.Same(sqlite, SqlConnectionProviderFactory.Create(DbType.SQLite));
            // Create returns the registered provider, and its own DbType reports MySQL.
            Assert.Equal(DbType.MySQL, SqlConnectionProviderFactory.Create(DbType.MySQL).DbType);
            // Oracle was never registered, so Create throws NotSupportedException instead of
            // returning null.
            Assert.Throws<NotSupportedException>(() => SqlConnectionProviderFactory.Create(DbType.Oracle));
        }
    }
}

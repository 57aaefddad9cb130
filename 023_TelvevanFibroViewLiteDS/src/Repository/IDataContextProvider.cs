/*
 * Abstraction that hands out a LinqToDB data context on request through GetDb.
 */
using System.Data.SQLite;
using Telvevan.Core.Data.Sqlite;
using LinqToDB.Mapping;

namespace Telvevan.FibroViewLite.DS.Repository
{
    public interface IDataContextProvider
    {
        LinqToDB.IDataContext GetDb();
    }
}

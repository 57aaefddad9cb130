/*
 * Gives access to repositories for dictionaries and their items, and starts database transactions.
 */
using Telvevan.Core.ApiService;
using Telvevan.Core.Data;
using MicroOrm.Dapper.Repositories;
using System.Data;

namespace Telvevan.FSConnect.DictionaryManagement
{
    interface IDbContext
    {
        IDapperRepository<Dictionary> DictionaryRepo { get; }
        IDapperRepository<DictionaryItem> DictionaryItemRepo { get; }

        /// <summary>
        /// Passing no isolation level leaves the level up to the implementing class.
        /// </summary>
        IDbTransaction BeginTransaction(IsolationLevel? il = null);
    }
}

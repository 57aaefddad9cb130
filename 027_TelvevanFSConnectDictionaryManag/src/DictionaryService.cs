/*
 * Persists dictionaries and their items through Dapper and Dapper.Contrib, using an IDbContext and
 * an ILogger taken from the service container at construction. Each write (Add, AddItems, Update,
 * UpdateItem) opens its own transaction from the context and works on that transaction's
 * connection. On success it commits; on any exception it rolls back, logs and rethrows. Deletes
 * run raw SQL on the item repository's connection without a transaction, and queries pass
 * expressions to the repositories' FindAllAsync. Timestamps are stamped as UTC before writes, and
 * the single-item helpers route into the batch methods.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Telvevan.FSConnect.DictionaryManagement
{
    public class DictionaryService
    {
        private IServiceContainer _container;

        private IDbContext _db;
        private ILogger _log;
        /// <summary>
        /// Static, so it is filled once for the type and shared by every instance.
        /// </summary>
        private static KeyValue<Telvevan.Core.Data.DbType, DatabaseConfig> dbTypeConfig = DatabaseConfigExtensions.GetDatabaseInfo();

        /// <summary>
        /// Both dependencies are resolved here, so IDbContext and ILogger must already be
        /// registered in the container before the service is built.
        /// </summary>
        public DictionaryService(IServiceContainer container)
        {
            _container = container;
            _db = _container.Resolve<IDbContext>();
            _log = _container.Resolve<ILogger>();
        }

        /// <summary>
        /// The header is inserted first because its generated ID becomes each item's DictionaryID.
        /// Items go in under the same transaction, so a failure leaves neither row. For example, a
        /// header assigned ID 12 gives every item DictionaryID 12 before the batch insert.
        /// </summary>
        public async Task<Dictionary> Add(Dictionary dic)
        {
            using (var tran = _db.BeginTransaction())
            {
                using (var conn = tran.Connection)
                {
                    try
                    {
                        // Stored as UTC; it is converted to local time only on the returned
                        // object, just before returning.
                        dic.Ts = DateTime.UtcNow;
                        var id = 0;
                        // For a single entity, InsertAsync returns the new key, which is written
                        // back onto the object.
                        id = await conn.InsertAsync(dic, tran);
                        dic.ID = id;
                        if (dic.Items != null && dic.Items.Count > 0)
                        {
                            foreach (var item in dic.Items)
                            {
                                item.DictionaryID = id;
                                item.Ts = DateTime.UtcNow;
                            }
                            // Passing the whole collection lets one call insert every item.
                            await conn.InsertAsync(dic.Items, tran);
                        }
                        if (tran != null)
                        {
                            tran.Commit();
                        }

                        // Items are re-read after the commit, so the returned list carries their
                        // stored IDs rather than the caller's objects.
                        var res = await conn.QueryAsync<DictionaryItem>("select * from fsconnect_dictionary_item where dictionaryid=@id", new { id });
                        dic.Items = res.ToList();
                        dic.Ts = dic.Ts.Value.ToLocalTime();
                        return dic;
                    }
                    catch (Exception ex)
                    {
                        if (tran != null)
                        {
                            tran.Rollback();
                        }
                        _log.Error(ex);
                        throw;
                    }
                    finally
                    {
                        if (tran != null)
                        {
                            tran.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The timestamp is set here because AddItems does not stamp items itself.
        /// </summary>
        public async Task<int> AddItem(DictionaryItem item)
        {
            if (item != null)
                item.Ts = DateTime.UtcNow;
            return await AddItems(new DictionaryItem[] { item });
        }
        /// <summary>
        /// Returns -1 when the first item's label already exists in that item's dictionary.
        /// Otherwise it returns the count Dapper.Contrib reports for inserting all items in one
        /// transaction. Only the first item is checked against the database.
        /// </summary>
        public async Task<int> AddItems(IEnumerable<DictionaryItem> items)
        {

            using (var tran = _db.BeginTransaction())
            {
                using (var conn = tran.Connection)
                {
                    try
                    {
                        // The first item decides both the dictionary checked and the label looked
                        // up for the whole batch.
                        var item = items.FirstOrDefault();
                        IEnumerable<DictionaryItem> lstitem = null;
                        // The lookup runs only when DictionaryID is 1, 2, 3 or 4. For any other
                        // value lstitem stays null and the batch is inserted without a check.
                        if (item.DictionaryID == 4)
                        {
                            // The query matches the label across all dictionaries; the count below
                            // narrows the matches to the item's own dictionary.
                            var query = "select *from fsconnect_dictionary_item where DisplayValue =@DisplayValue";
                            lstitem = await conn.QueryAsync<DictionaryItem>(query, new { item.DisplayValue });
                        }
                        else if (item.DictionaryID == 1)
                        {
                            var query = "select *from fsconnect_dictionary_item where DisplayValue =@DisplayValue";
                            lstitem = await conn.QueryAsync<DictionaryItem>(query, new { item.DisplayValue });
                        }
                        else if (item.DictionaryID == 2)
                        {
                            var query = "select *from fsconnect_dictionary_item where DisplayValue =@DisplayValue";
                            lstitem = await conn.QueryAsync<DictionaryItem>(query, new { item.DisplayValue });
                        }
                        else if (item.DictionaryID == 3)
                        {
                            var query = "select *from fsconnect_dictionary_item where DisplayValue =@DisplayValue";
                            lstitem = await conn.QueryAsync<DictionaryItem>(query, new { item.DisplayValue });
                        }
                        // Only a label taken in the item's own dictionary refuses the insert.
                        if (lstitem != null && lstitem.Count(i => i.DictionaryID == item.DictionaryID) > 0)
                        {
                            // Returns before any commit, so none of the batch is written.
                            return -1;
                        }
                        else
                        {
                            var res = await conn.InsertAsync(items.ToArray(), tran);
                            if (tran != null)
                            {
                                tran.Commit();
                            }
                            return res;
                        }

                    }
                    catch (Exception ex)
                    {
                        if (tran != null)
                        {
                            tran.Rollback();
                        }
                        _log.Error(ex);
                        throw;
                    }
                    finally
                    {
                        if (tran != null)
                        {
                            tran.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Header and items are updated in one transaction. Items are touched only when the header
        /// update succeeded, updateItems is true and Items is non-empty, and the result then
        /// reflects the items update. Ts stays in UTC on the caller's object.
        /// </summary>
        public async Task<bool> Update(Dictionary dic, bool updateItems = true)
        {
            using (var tran = _db.BeginTransaction())
            {
                using (var conn = tran.Connection)
                {
                    try
                    {
                        dic.Ts = DateTime.UtcNow;
                        var res = await conn.UpdateAsync(dic, tran);
                        if (res && updateItems && dic.Items != null && dic.Items.Count > 0)
                        {

                            res = await conn.UpdateAsync(dic.Items, tran);
                        }
                        if (tran != null)
                        {
                            tran.Commit();
                        }
                        // The commit happens whatever res is, so a header update that matched no
                        // row still commits and returns false.
                        return res;
                    }
                    catch (Exception ex)
                    {
                        if (tran != null)
                        {
                            tran.Rollback();
                        }
                        _log.Error(ex);
                        throw;
                    }
                    finally
                    {
                        if (tran != null)
                        {
                            tran.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates every given row in one transaction. No timestamp is set here, so callers stamp
        /// Ts themselves when it should change.
        /// </summary>
        public async Task<bool> UpdateItem(DictionaryItem[] items)
        {
            using (var tran = _db.BeginTransaction())
            {
                using (var conn = tran.Connection)
                {
                    try
                    {
                        var res = await conn.UpdateAsync(items, tran);
                        if (tran != null)
                        {
                            tran.Commit();
                        }
                        return res;
                    }
                    catch (Exception ex)
                    {
                        if (tran != null)
                        {
                            tran.Rollback();
                        }
                        _log.Error(ex);
                        throw;
                    }
                    finally
                    {
                        if (tran != null)
                        {
                            tran.Dispose();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Routes by ID: 0 means a new row and goes through AddItems, including its duplicate-label
        /// check, so a refused insert (-1) comes back as false. Any other ID is sent to the batch
        /// update.
        /// </summary>
        public async Task<bool> UpdateItem(DictionaryItem item)
        {
            if (item != null)
                item.Ts = DateTime.UtcNow;

            if (item.ID == 0)
            {
                var count = await AddItems(new DictionaryItem[] { item });
                return count > 0;
            }
            else
                return await UpdateItem(new DictionaryItem[] { item });
        }

        /// <summary>
        /// Both statements go in one command on the item repository's connection, removing the
        /// header and then its items. The result is true when the command reports any affected
        /// rows, and no transaction wraps the two statements.
        /// </summary>
        public async Task<bool> Delete(int id)
        {
            try
            {
                var sql = @"delete from fsconnect_dictionary where ID=@id;delete from fsconnect_dictionary_item where DictionaryID=@id;";
                var res = await _db.DictionaryItemRepo.Connection.ExecuteAsync(sql, new { id });
                return res > 0;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                throw;
            }
        }
        /// <summary>
        /// Deletes one item by its own ID and returns false when no row matched.
        /// </summary>
        public async Task<bool> DeleteItem(int id)
        {
            try
            {
                var sql = @"delete from fsconnect_dictionary_item where ID=@id;";
                var res = await _db.DictionaryItemRepo.Connection.ExecuteAsync(sql, new { id });
                return res > 0;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Rejects a null filter up front; otherwise it hands the expression and the d =&gt;
        /// d.Items selector to the dictionary repository's FindAllAsync.
        /// </summary>
        public async Task<IEnumerable<Dictionary>> Query(Expression<Func<Dictionary, bool>> query)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }
            try
            {
                return await _db.DictionaryRepo.FindAllAsync<DictionaryItem>(query, d => d.Items);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Uses the same null guard as Query, but filters items directly without going through
        /// their headers.
        /// </summary>
        public async Task<IEnumerable<DictionaryItem>> QueryItem(Expression<Func<DictionaryItem, bool>> query)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }
            try
            {
                return await _db.DictionaryItemRepo.FindAllAsync(query);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                throw;
            }
        }
    }
}

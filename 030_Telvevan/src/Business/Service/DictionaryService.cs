/*
 * Stores lookup dictionaries and their items through Dapper and Dapper.Contrib, and turns
 * comma-separated item keys or values into display names. The database context and logger are
 * resolved once in the constructor and shared by every method. Most writes open a transaction from
 * the context, run all their statements on that transaction's connection, and commit, or roll
 * back, log and rethrow on failure. The two deletes run one SQL batch on the item repository's
 * connection without a transaction. The lookup conversions log errors and return an empty or
 * default result rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Sqlite;

namespace Telvevan.Business.Service
{
    public class DictionaryService : IDictionaryService
    {
        IServiceContainer _container;
        IDbContext _db;
        ILogger _log;
        public DictionaryService(IServiceContainer container)
        {
            // Dependencies are resolved once here, so every later call shares the same context and
            // logger instances.
            _container = container;
            _db = _container.Resolve<IDbContext>();
            _log = _container.Resolve<ILogger>();
        }

        public async Task<Dictionary> Add(Dictionary dic)
        {
            using (var tran = _db.BeginTransaction())
            using (var conn = tran.Connection)
            {
                try
                {
                    // Timestamps are written in UTC and turned back to local time only on the
                    // returned object, after the insert.
                    dic.Ts = DateTime.UtcNow;
                    
                    var id = 0;
                    // For a single entity, Dapper.Contrib's InsertAsync returns the new key, which
                    // each child item needs as its DictionaryID before the items can be inserted.
                    id = await conn.InsertAsync(dic, tran);
                    dic.ID = id;
                    if (dic.Items != null && dic.Items.Count > 0)
                    {
                        foreach(var d in dic.Items)
                        {
                            d.DictionaryID = id;
                            d.Ts = DateTime.UtcNow;
                        }
                        // Inserting the whole list goes through the same transaction, so a failure
                        // here also rolls back the parent row.
                        await conn.InsertAsync(dic.Items, tran);
                    }
                    tran?.Commit();
                    // Runs after Commit, so the reload returns the items as stored, with their
                    // generated IDs, instead of the objects that were passed in.
                    var cc =await conn.QueryAsync<DictionaryItem>("select * from fsconnect_dictionary_item where dictionaryid=@id", new { id });
                    dic.Items = cc.ToList();
                    // Ts was just set above, so .Value cannot be empty here.
                    dic.Ts = dic.Ts.Value.ToLocalTime();
                    return dic;
                }
                catch (Exception ex)
                {
                    tran?.Rollback();
                    _log.Error(ex);
                    throw;
                }
                finally
                {
                    tran?.Dispose();
                }
            }
        }

        /// <summary>
        /// Stamps the item and delegates to AddItems. The result is therefore either the count of
        /// inserted rows or -1 when the label already exists in that dictionary.
        /// </summary>
        public async Task<int> AddItem(DictionaryItem item)
        {
            if (item != null)
            {
                item.Ts = DateTime.UtcNow;
            }
            return await AddItems(new[] { item });
        }

        /// <summary>
        /// Inserts the batch in one transaction and returns Dapper.Contrib's affected-row count, or
        /// -1 when a duplicate is found. For example, if the first item is in dictionary 2 with
        /// DisplayValue "X" and a stored row in dictionary 2 already has "X", nothing is inserted
        /// and the result is -1. If the only stored "X" is in dictionary 5, the count filter below
        /// finds 0 matches and the insert proceeds.
        /// </summary>
        public async Task<int> AddItems(IEnumerable<DictionaryItem> items)
        {
            using (var tran = _db.BeginTransaction())
            using (var conn = tran.Connection)
            {
                try
                {
                    var first = items.FirstOrDefault();
                    IEnumerable<DictionaryItem> strI = null;
                    // Only when the first item's DictionaryID is 1, 2, 3 or 4 are the existing
                    // labels checked; for any other list the batch is inserted without a duplicate
                    // check. Only the first item's DisplayValue is looked up, among the items of
                    // its own dictionary and not within that list.
                    if (first.DictionaryID == 4)
                    {
                        
                        var sql = @"select *from fsconnect_dictionary_item where DisplayValue =@DisplayValue";                     
                        strI = await conn.QueryAsync<DictionaryItem>(sql, new { first.DisplayValue });
                        
                    }
                    else if (first.DictionaryID == 1)
                    {
                        var sql =@"select *from fsconnect_dictionary_item where DisplayValue =@DisplayValue";
                        strI = await conn.QueryAsync<DictionaryItem>(sql, new { first.DisplayValue });
                    }
                    else if (first.DictionaryID == 2)
                    {
                        var sql =@"select *from fsconnect_dictionary_item where DisplayValue =@DisplayValue";
                        strI = await conn.QueryAsync<DictionaryItem>(sql, new { first.DisplayValue });
                    }
                    else if (first.DictionaryID == 3)
                    {
                        var sql =@"select *from fsconnect_dictionary_item where DisplayValue =@DisplayValue";
                        strI = await conn.QueryAsync<DictionaryItem>(sql, new { first.DisplayValue });
                    }
                    // The query matches DisplayValue across all dictionaries, so the same label in
                    // another dictionary must be filtered out here.
                    if (strI!=null&&strI.Count(i => i.DictionaryID == first.DictionaryID) > 0)
                    {
                        // Returns before Commit; nothing has been written at this point, and the
                        // finally block disposes the transaction.
                        return -1;
                    }
                    var aut = await conn.InsertAsync(items.ToArray(), tran);
                    tran?.Commit();
                    return aut;

                }
                catch (Exception ex)
                {
                    tran?.Rollback();
                    _log.Error(ex);
                    throw;
                }
                finally
                {
                    tran?.Dispose();
                }
            }
        }

        /// <summary>
        /// Updates the dictionary row and, when updateItems is true, its items, all in one
        /// transaction. The returned flag comes from the last update that ran, so with items
        /// present it reflects the item update rather than the parent update.
        /// </summary>
        public async Task<bool> Update(Dictionary dic, bool updateItems = true)
        {
            using (var tran = _db.BeginTransaction())
            using (var conn = tran.Connection)
            {
                try
                {
                    dic.Ts = DateTime.UtcNow;

                    var updated = await conn.UpdateAsync(dic, tran);
                    // When the parent row was not found, UpdateAsync returns false and the items
                    // are left untouched.
                    if (updated && updateItems)
                    {
                        if (dic.Items != null && dic.Items.Count > 0)
                        {
                            updated = await conn.UpdateAsync(dic.Items, tran);
                        }
                    }
                    tran?.Commit();
                    return updated;
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    _log.Error(ex);
                    throw;
                }
                finally
                {
                    tran?.Dispose();
                }
            }
        }
       
        /// <summary>
        /// Updates all given items in a single transaction and returns Dapper.Contrib's flag for
        /// whether any row was updated.
        /// </summary>
        public async Task<bool> UpdateItem(DictionaryItem[] items)
        {
            using (var tran = _db.BeginTransaction())
            using (var conn = tran.Connection)
            {
                try
                {
                    var updated = await conn.UpdateAsync(items, tran);
                    tran?.Commit();
                    return updated;
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    _log.Error(ex);
                    throw;
                }
                finally
                {
                    tran?.Dispose();
                }
            }
        }

        /// <summary>
        /// An ID of 0 marks an item that has not been stored yet, so it is routed to AddItems. That
        /// call's -1 duplicate result, like a zero count, becomes false.
        /// </summary>
        public async Task<bool> UpdateItem(DictionaryItem item)
        {
            if (item != null)
            {
                item.Ts = DateTime.UtcNow;
            }
            if (item.ID == 0)
            {
                var ac = await AddItems(new[] { item });
                return ac > 0;
            }
            return await UpdateItem(new[] { item });
        }

        /// <summary>
        /// Deletes the dictionary row and all of its items in one batch. The returned flag is true
        /// when the batch reports any affected rows, so removing orphan items alone also yields
        /// true.
        /// </summary>
        public async Task<bool> Delete(int id)
        {
            try
            {
                var sql = @"delete from fsconnect_dictionary where ID=@id;delete from fsconnect_dictionary_item where DictionaryID=@id;";
                var suc = await _db.DictionaryItemRepo.Connection.ExecuteAsync(sql, new { id });
                return suc > 0;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Removes a single item by its own ID and returns true when at least one row was deleted.
        /// </summary>
        public async Task<bool> DeleteItem(int id)
        {
            try
            {
                var sql = @"delete from fsconnect_dictionary_item where ID=@id;";
                var suc = await _db.DictionaryItemRepo.Connection.ExecuteAsync(sql, new { id });
                return suc > 0;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the stored items whose Key is in the comma-separated list, or an empty sequence
        /// for empty input, no matches or any error. For example, "a,b" becomes the array
        /// ["a","b"].
        /// </summary>
        public async Task<IEnumerable<DictionaryItem>> CodeToIndicationNameConvert(string indicationKeys)
        {
            try
            {
                if (string.IsNullOrEmpty(indicationKeys))
                {
                    return Enumerable.Empty<DictionaryItem>();
                }
                // Split does not trim, so "a, b" searches for " b" with its leading space.
                var keys = indicationKeys.Split(',');
                if (keys.Length > 0)
                {
                    using (var tran = _db.BeginTransaction())
                    using (tran.Connection)
                    {
                        // Dapper expands the array parameter @keys into one parameter per element,
                        // as in (@keys1,@keys2).
                        var query = "select * from fsconnect_dictionary_item fdi where fdi.`Key` in @keys";
                        var items = await tran.Connection.QueryAsync<DictionaryItem>(query, new { keys });
                        if (items != null && items.Any())
                        {
                            return items;
                        }
                    }
                }
                return Enumerable.Empty<DictionaryItem>();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return Enumerable.Empty<DictionaryItem>();
            }
        }


        /// <summary>
        /// Maps each entry's comma-separated codes to the matching items' DisplayValue list,
        /// keeping the same keys. For example, {"k":"A,Z"} with A matching an item whose
        /// DisplayValue is "Alpha" and Z matching nothing gives {"k":"Alpha"}. Returns null for
        /// empty input, an empty item table or any error.
        /// </summary>
        public async Task<Dictionary<string, string>> CodeToIndicationNamesConvert(Dictionary<string, string> keyValuePairs)
        {
            try
            {
                if (keyValuePairs !=null&&keyValuePairs.Any())
                {
                    Dictionary<string, string> res1 = new Dictionary<string, string>();
                    using (var tran = _db.BeginTransaction())
                    using (tran.Connection)
                    {
                        // Loads every item once and matches the codes in memory, instead of
                        // running a query per code.
                        var items =await tran.Connection.GetAllAsync<DictionaryItem>();
                        if (items!=null&&items.Any())
                        {
                            foreach (var keyValue in keyValuePairs)
                            {
                                // Entries with a null value are left out of the result entirely,
                                // not mapped to an empty string.
                                var indicationNames=keyValue.Value?.Split(',');
                                if (indicationNames!=null&&indicationNames.Any())
                                {
                                    List<string> lstStr = new List<string>();
                                    foreach (var item in indicationNames)
                                    {
                                        // A code can match either an item's Key or its Value, and
                                        // only the first match in the table's returned order is
                                        // used; unmatched codes are dropped from the joined
                                        // string.
                                        var por = items.Where(d => d.Key == item || d.Value == item);
                                        var res = por.FirstOrDefault();
                                        if (res != null)
                                        {
                                            lstStr.Add(res.DisplayValue);
                                        }
                                    }
                                    var res11= string.Join(",", lstStr);
                                    res1.Add(keyValue.Key, res11);
                                }
                            }
                            return res1;
                        }
                    }
                }
                return default;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return default;
            }
        }
       
        /// <summary>
        /// A null filter is rejected before the try block, so that case is thrown without being
        /// logged.
        /// </summary>
        public async Task<IEnumerable<Dictionary>> Query(Expression<Func<Dictionary, bool>> query)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }
            try
            {
                // Passes the Items selector alongside the filter, with DictionaryItem as the
                // related type, to the dictionary repository's FindAllAsync.
                return await _db.DictionaryRepo.FindAllAsync<DictionaryItem>(query, (d) => d.Items);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                throw;
            }
        }

        public async Task<IEnumerable<DictionaryItem>> QueryItem(Expression<Func<DictionaryItem, bool>> query)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }
            try
            {
                // Failures are logged and rethrown, unlike the conversion methods, which swallow
                // them.
                return await _db.DictionaryItemRepo.FindAllAsync(query);
              
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                throw;
            }
        }
        /// <summary>
        /// The static initializer runs once, when the type is first used; an exception from
        /// GetDatabaseInfo would surface as a TypeInitializationException.
        /// </summary>
        private static KeyValue<DbType, DatabaseConfig> dbTypeConfig = DatabaseConfigExtensions.GetDatabaseInfo();
    }
}

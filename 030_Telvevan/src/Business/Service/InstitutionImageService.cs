/*
 * Stores and reads institution image rows in the institution_image table, one row per
 * InstitutionId. Add and Edit both look up the stored row through GetByInstitutionImageId before
 * writing, so that lookup decides whether an insert is refused or an update can go ahead. Each
 * method opens a transaction from IDbContext and disposes its connection through a using block.
 * Each method catches exceptions, logs them, and reports failure as a value (a -1 or false result,
 * null, or an empty string) rather than throwing.
 */
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Data;
using System;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;

namespace Telvevan.Business.Service
{
    public class InstitutionImageService : IInstitutionImageService
    {
        /// <summary>
        /// Source of transactions; each method disposes the Connection of the transaction it begins
        /// when its using block exits.
        /// </summary>
        private readonly IDbContext dbContext;
        private readonly ILogger log;

        public InstitutionImageService(IDbContext dbContext,ILogger log)
        {
            this.dbContext = dbContext;
            this.log = log;
        }


        /// <summary>
        /// Returns a nested pair: the inner Key is a message, the inner Value is a success flag,
        /// and the outer Value is the new row id or -1. For example, a successful insert with id 7
        /// yields ((message, true), 7), and an InstitutionId that already has a row yields
        /// ((message, false), -1).
        /// </summary>
        public async Task<KeyValue<KeyValue<string, bool>, int>> Add(InstitutionImage institutionImage)
        {
            try
            {
                if (institutionImage != null)
                {
                    // The transaction and its connection are both disposed on every path out of
                    // this block, including the early returns.
                    using (var tran = dbContext.BeginTransaction())
                    using (tran.Connection)
                    {
                        try
                        {
                            var instutionId = institutionImage.InstitutionId;
                            if (string.IsNullOrEmpty(instutionId))
                            {
                                return new KeyValue<KeyValue<string, bool>, int>()
                                {
                                    Key = new KeyValue<string, bool>() { Key = $"添加失败：机构Id不存在", Value=false},
                                    Value = -1
                                };
                            }
                            // The existing-row check goes through GetByInstitutionImageId, which
                            // begins its own transaction and connection, so this read does not run
                            // inside tran.
                            var current = await GetByInstitutionImageId(instutionId);
                            if (current != null)
                            {
                                return new KeyValue<KeyValue<string, bool>, int>()
                                {
                                    Key = new KeyValue<string, bool>() { Key = $"添加失败：机构Id为 {instutionId} 的数据已存在", Value= false},
                                    Value = -1,
                                };
                            }
                            // Dapper.Contrib inserts the entity inside tran and returns the
                            // generated key; a key of 0 or less is treated as failure and rolled
                            // back.
                            var id = await tran.Connection.InsertAsync(institutionImage, tran);
                            if (id > 0)
                            {
                                tran.Commit();
                                return new KeyValue<KeyValue<string, bool>, int>()
                                {
                                    Key = new KeyValue<string, bool>() { Key = $"添加成功：Id为 {id} ", Value=true },
                                    Value = id,
                                };
                            }
                            tran.Rollback();
                        }catch(Exception e)
                        {
                            // Errors inside the transaction are rolled back and logged but not
                            // returned, so the caller gets the same result as for a null image.
                            tran.Rollback();
                            log.Error(e);
                        }
                    }
                }
                // Reached for a null image, and also after a rolled-back insert or an exception
                // caught inside the transaction.
                return new KeyValue<KeyValue<string, bool>, int>()
                {
                    Key = new KeyValue<string, bool>() {Key="添加失败：图片不存在",Value=false},
                    Value = -1,
                };
            }
            catch (Exception ex)
            {
                // Errors outside the inner try, such as those from BeginTransaction, end up here,
                // and their message becomes the result text.
                log.Error(ex);
                return new KeyValue<KeyValue<string, bool>, int>()
                {
                    Key = new KeyValue<string, bool>() { Key = ex.Message, Value=false },
                    Value = -1,
                };
            }
        }

        /// <summary>
        /// Replaces only ImageStr on the row already stored for the argument's InstitutionId; other
        /// fields of the argument are ignored. Returns false when the argument or its InstitutionId
        /// is missing, no row exists, the update changes nothing, or an exception occurs.
        /// </summary>
        public async Task<bool> Edit(InstitutionImage institutionImage)
        {
            try
            {
                if (institutionImage != null)
                {
                    using (var tran = dbContext.BeginTransaction())
                    using (tran.Connection)
                    {
                        try
                        {
                            var instutionId = institutionImage.InstitutionId;
                            if (string.IsNullOrEmpty(instutionId))
                            {
                                return false;
                            }

                            // A missing row falls through to return false; Edit never inserts.
                            var current = await GetByInstitutionImageId(instutionId);
                            if (current != null)
                            {
                                current.ImageStr = institutionImage.ImageStr;
                                // UpdateAsync writes the loaded row back inside tran, keyed by
                                // that row's own key, and returns whether a row was updated.
                                var b = await tran.Connection.UpdateAsync(current, tran);
                                if (b)
                                {
                                    tran.Commit();
                                    return b;
                                }
                                tran.Rollback();
                                
                            }
                        }
                        catch (Exception e)
                        {
                            tran.Rollback();
                            log.Error(e);
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return false;
            }

        }

        /// <summary>
        /// Looks up a row by its numeric id. An id of zero or less skips the query and returns
        /// null; a missing row and any exception also return null.
        /// </summary>
        public async Task<InstitutionImage> GetByIdAsync(int id)
        {
            try
            {
                if (id > 0)
                {
                    using (var tran = dbContext.BeginTransaction())
                    using (tran.Connection)
                    {
                        string where = "select * from institution_image where id = @id";
                        // QueryFirstOrDefaultAsync returns null when no row matches and the first
                        // row when several match.
                        var current = await tran.Connection.QueryFirstOrDefaultAsync<InstitutionImage>(where, new { id });
                        if (current != null)
                        {
                            return current;
                        }
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Matches on the InstitutionId column, not the row id; Add and Edit use it to find the row
        /// for an institution.
        /// </summary>
        public async Task<InstitutionImage> GetByInstitutionImageId(string id)
        {
            try
            {
                if (!string.IsNullOrEmpty(id))
                {
                    using (var tran = dbContext.BeginTransaction())
                    using (tran.Connection)
                    {
                        string where = "select * from institution_image where InstitutionId = @id";
                        var current = await tran.Connection.QueryFirstOrDefaultAsync<InstitutionImage>(where, new { id });
                        if (current != null)
                        {
                            return current;
                        }
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Reads only the ImageStr column. An empty string comes back for a non-positive id, a
        /// missing row, a null or empty value, or an error, so callers cannot tell these cases
        /// apart.
        /// </summary>
        public async Task<string> GetImageStrById(int id)
        {
            try
            {
                if (id > 0)
                {
                    using (var tran = dbContext.BeginTransaction())
                    using (tran.Connection)
                    {
                        string where = "select ImageStr from institution_image where id = @id";
                        var imageStr = await tran.Connection.QueryFirstOrDefaultAsync<string>(where, new { id });
                        if (!string.IsNullOrEmpty(imageStr))
                        {
                            return imageStr;
                        }
                    }
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Works the same way as GetImageStrById but is keyed by the InstitutionId column.
        /// </summary>
        public async Task<string> GetImageStrByInstitutionId(string id)
        {
            try
            {
                if (!string.IsNullOrEmpty(id))
                {
                    using (var tran = dbContext.BeginTransaction())
                    using (tran.Connection)
                    {
                        string where = "select ImageStr from institution_image where InstitutionId = @id";
                        var imageStr = await tran.Connection.QueryFirstOrDefaultAsync<string>(where, new { id });
                        if (!string.IsNullOrEmpty(imageStr))
                        {
                            return imageStr;
                        }
                    }
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return string.Empty;
            }
        }
    }
}

/*
 * Reads and writes PPE exam records, mostly keyed by ExamUId or PpekeyUId, through PPEExamRepo
 * and, for one query, the DataManagementview view. Each method wraps one repository call or Dapper
 * statement. On failure it logs only the exception message and returns false, null or 0, so
 * callers see errors as empty results. The constructor resolves its services from the container
 * and builds an AES service from the two constants.
 */
using Telvevan.Business.Service.UserCase.Interface;
using Telvevan.Common.QRCoder;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.PPEModel;
using Telvevan.Core.Messaging;
using Dapper.Contrib.Extensions;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace Telvevan.Business.Service
{
    public class PPEExamService : IPPEExamService
    {
        private IServiceContainer _container;
        private ILogger _log;
        private IQRCodeService qrCodeService;
        private IDbContext dbContext;
        private AesEncryptService encrytService;
        private IDbContext dsdbContext;
        private const string AES_KEY = "PLACEHOLDER_AES_KEY";
        private const string AES_IV = "PLACEHOLDER_AES_IV";
        public PPEExamService(IServiceContainer container)
        {
            _container = container;
            _log = container.Resolve<ILogger>();
            qrCodeService = container.Resolve<IQRCodeService>();
            dbContext = _container.Resolve<IDbContext>();

            encrytService = new AesEncryptService(new StaticKeyProvider(AES_KEY, AES_IV));
        }

        /// <summary>
        /// Returns the repository's insert result; any exception becomes false.
        /// </summary>
        public async Task<bool> AddAsync(Core.Data.PPEModel.PPEExam pPEExam)
        {
            try
            {
                return await dbContext.PPEExamRepo.InsertAsync(pPEExam);
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Passes null as the filter to fetch every row; returns null on error, which callers can
        /// tell apart from an empty result.
        /// </summary>
        public async Task<IEnumerable<PPEExam>> GetAllAsync()
        {
            try
            {
                return await dbContext.PPEExamRepo.FindAllAsync(null);
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the first exam with this ExamUID, or null when none matches or an error occurs.
        /// </summary>
        public async Task<PPEExam> GetPPEExamByExamUidAsync(string uid)
        {
            try
            {
                var sql = "select * from ppe_exam where ExamUID = @uid";
                return await dbContext.PPEExamRepo.Connection.QueryFirstOrDefaultAsync<PPEExam>(sql, new { uid });
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Deletes by ExamUId alone, ignoring the argument's other fields, and returns the number
        /// of rows removed; 0 means no match or an error.
        /// </summary>
        public async Task<int> RemoveAsync(Core.Data.PPEModel.PPEExam pPEExam)
        {
            try
            {
                var sql = "delete from ppe_exam where ExamUID = @ExamUId";
                return await dbContext.PPEExamRepo.Connection.ExecuteAsync(sql, new { pPEExam.ExamUId });
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
                return 0;
            }
        }


        public async Task<int> UpdatePPEExamAsync(Core.Data.PPEModel.PPEExam model)
        {
            try
            {
                // ExamUId appears in both SET and WHERE, so it is written back with the same value
                // and this call cannot change it. The row to update is found by it, and the result
                // is the affected row count, which is 0 when no exam has that id or an error
                // occurs.
                var sql = @"UPDATE ppe_exam
                               SET
                                   ExamUId = @ExamUId,
                                   Operator = @Operator,
                                   PpekeyUId = @PpekeyUId,
                                   ExamAt = @ExamAt,
                                   ExamEnd = @ExamEnd,
                                   ValidMeasurement = @ValidMeasurement,
                                   TotalMeasurement = @TotalMeasurement,
                                   Organ = @Organ,
                                   PatientId = @PatientId,
                                   ReportedAt = @ReportedAt
                               WHERE ExamUId = @ExamUId;";
                var param = new
                {
                    model.ExamUId,
                    model.Operator,
                    model.PpekeyUId,
                    model.ExamAt,
                    model.ExamEnd,
                    model.ValidMeasurement,
                    model.TotalMeasurement,
                    model.Organ,
                    model.PatientId,
                    model.ReportedAt
                };
                return await dbContext.PPEExamRepo.Connection.ExecuteAsync(sql, param);
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Returns every exam tied to the given key as a possibly empty set, or null on error.
        /// </summary>
        public async Task<IEnumerable<PPEExam>> GetPPEExamByPPEkeyAsync(string uid)
        {
            try
            {
                var sql = "select * from ppe_exam where PpekeyUId = @uid";
                 return await dbContext.PPEExamRepo.Connection.QueryAsync<PPEExam>(sql, new { uid });
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads the DataManagementview view rather than ppe_exam, through the DataMagementInfoRepo
        /// connection, and filters on PpekeyUId.
        /// </summary>
        public async Task<IEnumerable<DataManagementview>> GetExamsByPPEKeyAsync(string ppekey)
        {
            try
            {
                var sql = "select * from DataManagementview where PpekeyUId = @ppekey";
                 return await dbContext.DataMagementInfoRepo.Connection.QueryAsync<DataManagementview>(sql, new { ppekey });
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
                return null;
            }
        }

    }
}

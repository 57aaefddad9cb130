/*
 * Validates patients and exam reports, computes the clinical scores listed in ScoreIllustrateEnum
 * from exam measurements and lab values, and stores and reads back score records and medical index
 * values. Most methods return a KeyValue whose Key pairs a success flag with a message and whose
 * Value carries the payload, so callers check Key.Key before reading Value. ScoreCaculatorNewest
 * writes rows in a fixed order inside one transaction: first each computed score, then a
 * ScoreCalculationRecord that holds those score IDs as a comma-separated string, then the lab
 * values tagged with the record's ID, and finally the patient's demographics. GetPatientScore
 * lists those records for one patient and exam, and GetScoreCaculatorRecord rebuilds a single
 * record from its stored IDs. The service's only state is the injected logger and database
 * context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Model;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using Telvevan.Scores;

namespace Telvevan.FibroViewLite.Service
{
    /// <summary>
    /// 患者对外提供服务
    /// </summary>
    public class PatientScoreService : IPatientScoreService
    {

        /// <summary>
        /// 日志对象
        /// </summary>
        private readonly ILogger _log;

        /// <summary>
        /// 数据上下文对象
        /// </summary>
        private IDbContext _dbContext;

        /// <summary>
        /// 初始化患者服务对象
        /// </summary>
        /// <param name="log">日志对象</param>
        /// <param name="dbContext">数据上下文对象</param>
        public PatientScoreService(ILogger log, IDbContext dbContext)
        {
            // The context is the route to the database for every method below; the logger is used
            // only by CreateScoreMedicalIndexValue and ScoreCaculatorNewest.
            _log = log;
            _dbContext = dbContext;
        }

        /// <summary>
        /// 创建医疗指标值
        /// </summary>
        /// <param name="reqModel"></param>
        /// <returns></returns>
        public async Task<KeyValue<KeyValue<bool, string>, ScoreMedicalIndexValue>> CreateScoreMedicalIndexValue(ScoreMedicalIndexValueReq reqModel)
        {
            // The patient lookup comes before any write, so an unknown PatientID returns a failure
            // message with a null Value and inserts nothing.
            var patient = await _dbContext.PatientRepo.FindAllAsync(p => p.ID == reqModel.PatientID);
            if (patient == null || patient.Count() == 0)
            {
                return new KeyValue<KeyValue<bool, string>, ScoreMedicalIndexValue>
                {
                    Key = new KeyValue<bool, string> { Key = false, Value = "患者信息不存在,请输入正确的患者ID" }
                };
            }
            var newMedicalIndexValue = new ScoreMedicalIndexValue
            {
                MedicalIllustrateID = reqModel.MedicalIllustrateID,
                PatientID = reqModel.PatientID,
                Result = reqModel.Result,
                Notes = reqModel.Notes,
                CreateTime = DateTime.UtcNow,

            };
            // Stays 0 unless the insert returns a key; Dapper.Contrib's InsertAsync returns the
            // generated identity for a single entity.
            var newID = 0;
            // The second using disposes the connection behind the transaction when the block ends,
            // so nothing after this block may reuse it.
            using (var transation = _dbContext.BeginTransaction())
            using (transation.Connection)
            {
                try
                {
                    newID = await transation.Connection.InsertAsync(newMedicalIndexValue, transation);
                    transation.Commit();
                }
                catch (Exception e)
                {
                    // A failed insert is rolled back and the exception message is passed back as
                    // the failure text; an empty string replaces a null message.
                    transation.Rollback();
                    return new KeyValue<KeyValue<bool, string>, ScoreMedicalIndexValue>
                    {
                        Key = new KeyValue<bool, string> { Key = false, Value = e.Message ?? "" }
                    };
                }
            }
            _log.Debug($"PatientApi CreateScoreMedicalIndexValue [{newID}]");
            // The row is read back through the repository after the commit, so the returned entity
            // reflects what the database stored, not the request object.
            if (newID > 0)
            {
                var findList = await _dbContext.ScoreMedicalIndexValueRepo.FindAllAsync(p => p.ID == newID) ?? new List<ScoreMedicalIndexValue> { };
                return new KeyValue<KeyValue<bool, string>, ScoreMedicalIndexValue>
                {
                    Key = new KeyValue<bool, string> { Key = true },
                    Value = findList.FirstOrDefault()
                };
            }

            // An insert that reports no positive key still counts as success, but with a null
            // Value, so callers must handle a null entity even when Key.Key is true.
            return new KeyValue<KeyValue<bool, string>, ScoreMedicalIndexValue>
            {
                Key = new KeyValue<bool, string> { Key = true },
                Value = null
            };
        }

        /// <summary>
        /// 查看医疗指标名称列表
        /// </summary>
        /// <returns></returns>
        public async Task<IEnumerable<ScoreMedicalIndexIllustrate>> GetIndexIllustrateList()
        {
            // Returns every row with no filter; the result is passed straight through without a
            // null check.
            return await _dbContext.ScoreMedicalIndexIllustrateRepo.FindAllAsync();
        }

        /// <summary>
        /// 查看评分名称列表
        /// </summary>
        /// <returns></returns>
        public async Task<IEnumerable<ScoreIllustrate>> GetScoreIllustrateList()
        {
            return await _dbContext.ScoreIllustrateRepo.FindAllAsync();
        }

        /// <summary>
        /// 查看指定患者的医疗指标名称相应的结果
        /// </summary>
        /// <param name="illustrateID"></param>
        /// <param name="patientID"></param>
        /// <returns></returns>
        public async Task<KeyValue<KeyValue<bool, string>, IEnumerable<ScoreMedicalIndexValue>>> GetMedicalIndexValueList(int illustrateID, int patientID)
        {
            var patient = await _dbContext.PatientRepo.FindAllAsync(p => p.ID == patientID);
            if (patient == null || patient.Count() == 0)
            {
                return new KeyValue<KeyValue<bool, string>, IEnumerable<ScoreMedicalIndexValue>>
                {
                    Key = new KeyValue<bool, string> { Key = false, Value = "患者信息不存在,请输入正确的患者ID" }
                };
            }

            // Both conditions must match, so values for other indexes or patients are excluded; an
            // empty result is still reported as success.
            var list = await _dbContext.ScoreMedicalIndexValueRepo.FindAllAsync(p => p.MedicalIllustrateID == illustrateID && p.PatientID == patientID);
            return new KeyValue<KeyValue<bool, string>, IEnumerable<ScoreMedicalIndexValue>>
            {
                Key = new KeyValue<bool, string> { Key = true },
                Value = list
            };
        }

        /// <summary>
        /// 最新的评分计算方式
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        public async Task<KeyValue<bool, string>> ScoreCaculatorNewest(ScoreCaculatorReq req)
        {
            // The checks run in a fixed order (patient ID, score types, exam UID, patient
            // existence), and only the first failing check's message is returned.
            if (req.PatientID <= 0)
            {
                return new KeyValue<bool, string> { Key = false, Value = "患者ID不正确,请输入正确的患者ID" };
            }

            if (req.ScoreTypeList == null || req.ScoreTypeList.Count == 0)
            {
                return new KeyValue<bool, string> { Key = false, Value = "需要生成的评分类型不能为空" };
            }
            if (String.IsNullOrEmpty(req.ExamUID))
            {
                return new KeyValue<bool, string> { Key = false, Value = "VelmeTec报告UID不能为空" };
            }
            var patientList = await _dbContext.PatientRepo.FindAllAsync(p => p.ID == req.PatientID);
            if (patientList == null || patientList.Count() == 0)
            {
                return new KeyValue<bool, string> { Key = false, Value = "患者信息不存在,请输入正确的患者ID" };
            }

            Exam examModel = null;
            double? LSM = null;
            double? CAP = null;
            uint? gender = null;
            uint? age = null;
            double? DM = null;
            // Always true at this point, since an empty ExamUID has already returned above; the
            // report must both exist and belong to the requested patient.
            if (!String.IsNullOrEmpty(req.ExamUID))
            {
                var examList = await _dbContext.ExamRepo.FindAllAsync(p => p.ExamUID == req.ExamUID);
                if (examList != null && examList.Count() > 0)
                {
                    examModel = examList.FirstOrDefault();
                    // The exam stores the patient ID as a string, so it is converted with ToInt
                    // before comparing; an empty value fails the match just like a different ID.
                    if (String.IsNullOrEmpty(examModel.PatientId) || examModel.PatientId.ToInt() != req.PatientID)
                    {
                        return new KeyValue<bool, string> { Key = false, Value = $"该报告不属于患者ID为{req.PatientID}的报告,请输入正确的患者ID" };
                    }

                    // LSM stays null when the exam has no stiffness median, which later skips
                    // FAST, AGILE3 and AGILE4.
                    if (examModel.StiffnessMedian != null)
                    {
                        LSM = examModel.StiffnessMedian.Value;
                    }

                    // CAP comes from EnhancedCapMean or CAPMedian depending on the exam's
                    // algorithm flag, and a missing value becomes 0; because FAST requires CAP >
                    // 0, that 0 silently skips FAST.
                    if (examModel.IsEnhancedAlgorithm == true)
                    {
                        CAP = examModel.EnhancedCapMean ?? 0;
                    }
                    else
                    {
                        CAP = examModel.CAPMedian ?? 0;
                    }
                }
                else
                {
                    return new KeyValue<bool, string> { Key = false, Value = "报告UID不正确,查找不到相应的报告信息" };
                }
            }

            // Male maps to 1 and any other non-None value maps to 0; a null or None gender leaves
            // gender null, which skips AMAP, AGILE3 and AGILE4.
            if (req.Gender != null && req.Gender != Gender.None)
            {
                gender = (uint)(req.Gender == Gender.Male ? 1 : 0);
            }
            if (req.DateOfBirth != null)
            {
                // Age counts full years, one less than the calendar-year difference when the
                // birthday has not yet come this year. A birth date in a future year would make
                // the difference negative, and the uint cast would wrap it.
                var today = DateTime.Now.Date;
                var years = today.Year - req.DateOfBirth.Value.Year;
                // Example: a difference of 24 calendar years with the birthday in June and today
                // in March puts today.AddYears(-24) in March of the birth year, before the June
                // birthday, so the age becomes 23.
                if (req.DateOfBirth.Value.Date > today.AddYears(-years))
                {
                    years--;
                }
                age = (uint)years;
            }

            // DM is passed to the calculators as a number, true as 1 and false as 0; null leaves
            // it null and skips AGILE3 and AGILE4.
            if (req.DM != null)
            {
                DM = req.DM.Value ? 1 : 0;
            }

            // Every score row, the record, the lab values and the patient update commit together,
            // so any exception in the block leaves none of them stored.
            using (var transation = _dbContext.BeginTransaction())
            using (transation.Connection)
            {
                try
                {
                    var scoreCalculationList = new List<ScoreCalculation>();
                    if (req.ScoreTypeList != null && req.ScoreTypeList.Count > 0)
                    {
                        // Each entry is handled independently: a type whose inputs are missing or
                        // not positive is skipped without an error, and a type listed twice
                        // produces two score rows.
                        foreach (var type in req.ScoreTypeList)
                        {
                            switch (type)
                            {
                                case ScoreIllustrateEnum.FAST:
                                    // FAST needs a positive LSM and CAP from the exam plus a
                                    // positive AST from the request; the calculator returns an
                                    // object, and only its FAST field is stored.
                                    if (LSM != null && LSM.Value > 0 && CAP != null && CAP.Value > 0)
                                    {
                                        if (req.AST != null && req.AST > 0)
                                        {
                                            var calculatorResult = ScoreCaculator.Fast(LSM.Value, CAP.Value, req.AST.Value);
                                            scoreCalculationList.Add(new ScoreCalculation { IllustrateID = (int)ScoreIllustrateEnum.FAST, PatientID = req.PatientID, Result = calculatorResult.FAST, CreateTime = DateTime.UtcNow });
                                        }
                                    }
                                    break;
                                case ScoreIllustrateEnum.AMAP:
                                    // AMAP needs positive TBIL, ALB and PLT together with both age
                                    // and gender.
                                    if (req.TBIL != null && req.TBIL > 0)
                                    {
                                        if (req.ALB != null && req.ALB > 0)
                                        {
                                            if (req.PLT != null && req.PLT > 0 && age != null && gender != null)
                                            {
                                                var amap = ScoreCaculator.CalculateAMAP(age.Value, gender.Value, req.TBIL.Value, req.ALB.Value, req.PLT.Value);
                                                scoreCalculationList.Add(new ScoreCalculation { IllustrateID = (int)ScoreIllustrateEnum.AMAP, PatientID = req.PatientID, Result = amap, CreateTime = DateTime.UtcNow });
                                            }
                                        }
                                    }
                                    break;
                                case ScoreIllustrateEnum.FIB4:
                                    // FIB4 needs positive AST, PLT and ALT plus age; gender and DM
                                    // are not used.
                                    if (req.AST != null && req.AST > 0)
                                    {
                                        if (req.PLT != null && req.PLT > 0)
                                        {
                                            if (req.ALT != null && req.ALT > 0 && age != null)
                                            {
                                                var fib4 = ScoreCaculator.CalculateFIB4(age.Value, req.AST.Value, req.PLT.Value, req.ALT.Value);
                                                scoreCalculationList.Add(new ScoreCalculation { IllustrateID = (int)ScoreIllustrateEnum.FIB4, PatientID = req.PatientID, Result = fib4, CreateTime = DateTime.UtcNow });
                                            }
                                        }
                                    }
                                    break;
                                case ScoreIllustrateEnum.AGILE3:
                                    // AGILE3 needs positive LSM, AST, PLT and ALT plus DM, gender
                                    // and age; note the argument order passed to the calculator,
                                    // which places DM before gender and age.
                                    if (LSM != null && LSM.Value > 0)
                                    {
                                        if (req.AST != null && req.AST > 0)
                                        {
                                            if (req.PLT != null && req.PLT > 0)
                                            {
                                                if (req.ALT != null && req.ALT > 0 && DM != null && gender != null && age != null)
                                                {
                                                    var agile3 = ScoreCaculator.CalculateAgile3(LSM.Value, req.PLT.Value, req.ALT.Value, req.AST.Value, DM.Value, gender.Value, age.Value);
                                                    scoreCalculationList.Add(new ScoreCalculation { IllustrateID = (int)ScoreIllustrateEnum.AGILE3, PatientID = req.PatientID, Result = agile3, CreateTime = DateTime.UtcNow });
                                                }
                                            }
                                        }
                                    }
                                    break;
                                case ScoreIllustrateEnum.AGILE4:
                                    // AGILE4 needs the same inputs as AGILE3 except age, and
                                    // passes gender before DM, the opposite order from the AGILE3
                                    // call.
                                    if (LSM != null && LSM.Value > 0)
                                    {
                                        if (req.AST != null && req.AST > 0)
                                        {
                                            if (req.PLT != null && req.PLT > 0)
                                            {
                                                if (req.ALT != null && req.ALT > 0 && DM != null && gender != null)
                                                {
                                                    var agile4 = ScoreCaculator.CalculateAgile4(LSM.Value, req.PLT.Value, req.ALT.Value, req.AST.Value, gender.Value, DM.Value);
                                                    scoreCalculationList.Add(new ScoreCalculation { IllustrateID = (int)ScoreIllustrateEnum.AGILE4, PatientID = req.PatientID, Result = agile4, CreateTime = DateTime.UtcNow });
                                                }
                                            }
                                        }
                                    }
                                    break;
                            }
                        }
                    }

                    // IDs are collected in insertion order, so the record's CalculationIds string
                    // follows the order of ScoreTypeList; for example, IDs 11 and 12 give "11,12".
                    var scoreCalculationIds = new List<int>();
                    if (scoreCalculationList != null && scoreCalculationList.Count > 0)
                    {
                        foreach (var s in scoreCalculationList)
                        {
                            scoreCalculationIds.Add(await transation.Connection.InsertAsync(s, transation));
                        }
                    }

                    var newCalculationRecord = new ScoreCalculationRecord
                    {
                        PatientID = req.PatientID,
                        ExamUID = req.ExamUID,
                        CalculationIds = string.Join(",", scoreCalculationIds),
                        CreateTime = DateTime.UtcNow,
                    };
                    // The record is inserted even when no score could be computed, in which case
                    // CalculationIds is an empty string; its ID links the lab values below to this
                    // calculation.
                    var recordID = await transation.Connection.InsertAsync(newCalculationRecord, transation);
                    var medicalIndexList = new List<ScoreMedicalIndexValue>();
                    // Only lab values that are present and positive are stored, so a zero or
                    // missing value leaves no row; each row carries the record ID that
                    // GetScoreCaculatorRecord later queries by.
                    if (req.AST != null && req.AST > 0)
                    {
                        medicalIndexList.Add(new ScoreMedicalIndexValue { MedicalIllustrateID = (int)MedicalIndexIllustrateEnum.AST, PatientID = req.PatientID, Result = req.AST.Value, CreateTime = DateTime.UtcNow, ScoreCalRecordID = recordID });
                    }
                    if (req.ALT != null && req.ALT > 0)
                    {
                        medicalIndexList.Add(new ScoreMedicalIndexValue { MedicalIllustrateID = (int)MedicalIndexIllustrateEnum.ALT, PatientID = req.PatientID, Result = req.ALT.Value, CreateTime = DateTime.UtcNow, ScoreCalRecordID = recordID });
                    }
                    if (req.PLT != null && req.PLT > 0)
                    {
                        medicalIndexList.Add(new ScoreMedicalIndexValue { MedicalIllustrateID = (int)MedicalIndexIllustrateEnum.PLT, PatientID = req.PatientID, Result = req.PLT.Value, CreateTime = DateTime.UtcNow, ScoreCalRecordID = recordID });
                    }
                    if (req.TBIL != null && req.TBIL > 0)
                    {
                        medicalIndexList.Add(new ScoreMedicalIndexValue { MedicalIllustrateID = (int)MedicalIndexIllustrateEnum.TBIL, PatientID = req.PatientID, Result = req.TBIL.Value, CreateTime = DateTime.UtcNow, ScoreCalRecordID = recordID });
                    }
                    if (req.ALB != null && req.ALB > 0)
                    {
                        medicalIndexList.Add(new ScoreMedicalIndexValue { MedicalIllustrateID = (int)MedicalIndexIllustrateEnum.ALB, PatientID = req.PatientID, Result = req.ALB.Value, CreateTime = DateTime.UtcNow, ScoreCalRecordID = recordID });
                    }

                    if (medicalIndexList != null && medicalIndexList.Count > 0)
                    {
                        // Passing a list makes Dapper.Contrib insert each element as its own row
                        // inside the same transaction.
                        await transation.Connection.InsertAsync(medicalIndexList, transation);
                    }

                    // The patient loaded during validation is reused; only the fields the request
                    // supplies are overwritten. A Gender of None is still written even though the
                    // score inputs treat it as absent.
                    var patient = patientList.FirstOrDefault();
                    if (req.DateOfBirth != null)
                    {
                        patient.DateOfBirth = req.DateOfBirth.Value;
                    }
                    if (req.Gender != null)
                    {
                        patient.Gender = req.Gender.Value;
                    }
                    if (req.DM != null)
                    {
                        patient.DM = req.DM.Value;
                    }

                    await transation.Connection.UpdateAsync(patient, transation);
                    transation.Commit();
                    return new KeyValue<bool, string>
                    {
                        Key = true,
                    };
                }
                catch (Exception e)
                {
                    // Any failure in the calculation or the writes rolls back everything written
                    // above, logs the exception and returns a generic message instead of the
                    // exception text.
                    transation.Rollback();
                    _log.Error("ScoreCaculatorNewest error", e);
                    return new KeyValue<bool, string> { Key = false, Value = "生成评分失败,请稍后重试" };
                }
            }
        }

        /// <summary>
        /// PatientScore记录
        /// </summary>
        /// <returns></returns>
        public async Task<KeyValue<KeyValue<bool, string>, List<PatientScoreViewModel>>> GetPatientScore(int patientID, string examUID)
        {
            // Starts empty, so a patient and exam with no stored records return success with an
            // empty list rather than null.
            List<PatientScoreViewModel> resultViewModelList = new List<PatientScoreViewModel>();
            if (patientID <= 0)
            {
                return new KeyValue<KeyValue<bool, string>, List<PatientScoreViewModel>>
                {
                    Key = new KeyValue<bool, string> { Key = false, Value = "患者ID不正确,请输入正确的患者ID" }
                };
            }
            if (String.IsNullOrEmpty(examUID))
            {
                return new KeyValue<KeyValue<bool, string>, List<PatientScoreViewModel>>
                {
                    Key = new KeyValue<bool, string> { Key = false, Value = "VelmeTec报告UID不能为空" }
                };
            }
            var patientList = await _dbContext.PatientRepo.FindAllAsync(p => p.ID == patientID);
            if (patientList == null || patientList.Count() == 0)
            {
                return new KeyValue<KeyValue<bool, string>, List<PatientScoreViewModel>>
                {
                    Key = new KeyValue<bool, string> { Key = false, Value = "患者信息不存在,请输入正确的患者ID" }
                };
            }
            Exam examModel = null;
            // The exam must exist and its stored patient ID must convert to the requested ID;
            // otherwise a failure is returned before any record is queried.
            var examList = await _dbContext.ExamRepo.FindAllAsync(p => p.ExamUID == examUID);
            if (examList != null && examList.Count() > 0)
            {
                examModel = examList.FirstOrDefault();
                if (String.IsNullOrEmpty(examModel.PatientId) || examModel.PatientId.ToInt() != patientID)
                {
                    return new KeyValue<KeyValue<bool, string>, List<PatientScoreViewModel>>
                    {
                        Key = new KeyValue<bool, string> { Key = false, Value = $"该报告不属于患者ID为{patientID}的报告,请输入正确的患者ID" }
                    };
                }
            }
            else
            {
                return new KeyValue<KeyValue<bool, string>, List<PatientScoreViewModel>>
                {
                    Key = new KeyValue<bool, string> { Key = false, Value = "报告UID不正确,查找不到相应的报告信息" }
                };
            }

            // The transaction is only a way to obtain a connection for the read below; nothing is
            // written or committed here.
            using (var transation = _dbContext.BeginTransaction())
            using (transation.Connection)
            {
                // The patient ID and exam UID are bound as parameters; each matching record
                // becomes a view model carrying only its ID and creation time.
                var sql = "SELECT *FROM score_calculation_record WHERE PatientID=@PatientID AND ExamUID=@ExamUID;";
                var sresults = await SqlMapper.QueryAsync<ScoreCalculationRecord>(transation.Connection, sql, new { PatientID = patientID, ExamUID = examUID });
                if (sresults != null && sresults.Count() > 0)
                {
                    resultViewModelList = sresults.Select(p =>
                    {
                        return new PatientScoreViewModel
                        {
                            RecordID = p.ID,
                            DateTime = p.CreateTime
                        };
                    }).ToList();
                }
            }

            return new KeyValue<KeyValue<bool, string>, List<PatientScoreViewModel>>
            {
                Key = new KeyValue<bool, string> { Key = true },
                Value = resultViewModelList
            };
        }

        /// <summary>
        /// 获取评分计算记录
        /// </summary>
        /// <param name="recordID">记录ID</param>
        /// <returns></returns>
        public async Task<KeyValue<KeyValue<bool, string>, ScoreCaculatorRecordModel>> GetScoreCaculatorRecord(int recordID)
        {
            if (recordID <= 0)
            {
                return new KeyValue<KeyValue<bool, string>, ScoreCaculatorRecordModel>
                {
                    Key = new KeyValue<bool, string> { Key = false, Value = "评分计算记录ID入参不正确" }
                };
            }

            // Returned even when the record ID matches nothing, so an unknown ID yields success
            // with an empty model.
            var result = new ScoreCaculatorRecordModel();
            using (var transation = _dbContext.BeginTransaction())
            using (transation.Connection)
            {
                var sql = $"SELECT *FROM score_calculation_record WHERE ID={recordID};";
                var recordModel = await SqlMapper.QueryFirstOrDefaultAsync<ScoreCalculationRecord>(transation.Connection, sql);
                if (recordModel != null)
                {
                    // The exam is matched by both UID and the patient ID as a string; LSM and CAP
                    // are chosen with the same algorithm-flag rule that ScoreCaculatorNewest uses.
                    var examList = await _dbContext.ExamRepo.FindAllAsync(p => p.ExamUID == recordModel.ExamUID&& p.PatientId == recordModel.PatientID.ToString());
                    if (examList != null && examList.Count() > 0)
                    {
                        var examModel = examList.FirstOrDefault();
                        if (examModel.StiffnessMedian.HasValue)
                        {
                            result.LSM = examModel.StiffnessMedian.Value;
                        }
                        result.CAP = examModel.IsEnhancedAlgorithm == true ? examModel.EnhancedCapMean ?? 0 : examModel.CAPMedian ?? 0;
                    }
                    // Parses the stored ID list; for example, "11,12" becomes [11, 12], and a null
                    // or empty string becomes an empty list, which skips the score query.
                    var calculationIds = (recordModel.CalculationIds ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.ToInt()).ToList();
                    sql = $"SELECT *FROM score_calculation WHERE ID IN({string.Join(",", calculationIds)});";
                    // The SQL is built before this check, but it only runs when at least one ID
                    // was parsed, because an empty list would produce "IN()"; with no IDs the list
                    // stays null and the loop is skipped.
                    var calculationList = calculationIds.Count > 0 ? await SqlMapper.QueryAsync<ScoreCalculation>(transation.Connection, sql) : null;
                    if (calculationList != null && calculationList.Count() > 0)
                    {
                        foreach (var calculation in calculationList)
                        {
                            // Each stored score sets its typed field and is added to
                            // ScoreTypeList; unrecognised IllustrateID values are ignored, and if
                            // a type occurs twice, the last row returned sets the field while the
                            // list holds both.
                            switch (calculation.IllustrateID)
                            {
                                case (int)ScoreIllustrateEnum.FAST:
                                    result.ScoreTypeList.Add(ScoreIllustrateEnum.FAST);
                                    result.FAST = calculation.Result;
                                    break;
                                case (int)ScoreIllustrateEnum.AMAP:
                                    result.ScoreTypeList.Add(ScoreIllustrateEnum.AMAP);
                                    result.AMAP = calculation.Result;
                                    break;
                                case (int)ScoreIllustrateEnum.FIB4:
                                    result.ScoreTypeList.Add(ScoreIllustrateEnum.FIB4);
                                    result.FIB4 = calculation.Result;
                                    break;
                                case (int)ScoreIllustrateEnum.AGILE3:
                                    result.ScoreTypeList.Add(ScoreIllustrateEnum.AGILE3);
                                    result.AGILE3 = calculation.Result;
                                    break;
                                case (int)ScoreIllustrateEnum.AGILE4:
                                    result.ScoreTypeList.Add(ScoreIllustrateEnum.AGILE4);
                                    result.AGILE4 = calculation.Result;
                                    break;
                            }
                        }
                    }
                    // Lab values are found through the ScoreCalRecordID written during
                    // calculation, and each stored integer ID is cast back to
                    // MedicalIndexIllustrateEnum.
                    sql = $"SELECT *FROM score_medicalIndex_value where ScoreCalRecordID={recordID}";
                    var medicalIndexList = await SqlMapper.QueryAsync<ScoreMedicalIndexValue>(transation.Connection, sql);
                    if (medicalIndexList != null && medicalIndexList.Count() > 0)
                    {
                        result.ScoreDetail = medicalIndexList.Select(p =>
                        {
                            return new ScoreMedicalIndexValueRes
                            {
                                MedicalType = (MedicalIndexIllustrateEnum)p.MedicalIllustrateID,
                                Result = p.Result,
                            };
                        }).ToList();
                    }
                }
            }
            return new KeyValue<KeyValue<bool, string>, ScoreCaculatorRecordModel>
            {
                Key = new KeyValue<bool, string> { Key = true },
                Value = result
            };
        }

        /// <summary>
        /// 更新医疗指标值
        /// </summary>
        /// <returns></returns>
        public async Task<KeyValue<bool, string>> UpdateMedicalIndexValue(ScoreMedicalIndexValueEditReq model)
        {
            // Both checks run before any lookup, so a non-positive ID or result is rejected
            // without touching the database.
            if (model.ID <= 0)
            {
                return new KeyValue<bool, string> { Key = false, Value = "参数ID不正确" };
            }

            if (model.Result <= 0)
            {
                return new KeyValue<bool, string> { Key = false, Value = "医疗指标值不能少于等于0" };
            }
            var medicalIndexList = await _dbContext.ScoreMedicalIndexValueRepo.FindAllAsync(p => p.ID == model.ID);
            if (medicalIndexList == null || medicalIndexList.Count() <= 0)
            {
                return new KeyValue<bool, string> { Key = false, Value = "参数ID不正确,没有该患者的医疗指标数据" };
            }
            var medicalIndexModel = medicalIndexList.FirstOrDefault();
            medicalIndexModel.Result = model.Result;
            medicalIndexModel.Notes = model.Notes;
            // CreateTime is overwritten with the update time, so after an edit it records the last
            // change rather than the original creation.
            medicalIndexModel.CreateTime = DateTime.UtcNow;

            // Runs on the repository's connection outside any transaction; Dapper.Contrib's
            // UpdateAsync reports whether a row was updated, and that flag becomes the result with
            // no message.
            var result = await _dbContext.ScoreMedicalIndexValueRepo.Connection.UpdateAsync(medicalIndexModel);

            return new KeyValue<bool, string> { Key = result };
        }

        /// <summary>
        /// 删除医疗指标值
        /// </summary>
        /// <returns></returns>
        public async Task<KeyValue<bool, string>> DeleteMedicalIndexValue(int id)
        {
            if (id <= 0)
            {
                return new KeyValue<bool, string> { Key = false, Value = "参数ID不正确" };
            }

            // The row is loaded first so an unknown ID returns a descriptive failure;
            // Dapper.Contrib's DeleteAsync below deletes by the entity's key and returns whether a
            // row was removed.
            var medicalIndexList = await _dbContext.ScoreMedicalIndexValueRepo.FindAllAsync(p => p.ID == id);
            if (medicalIndexList == null || medicalIndexList.Count() <= 0)
            {
                return new KeyValue<bool, string> { Key = false, Value = "参数ID不正确,没有该患者的医疗指标数据" };
            }

            var result = await _dbContext.ScoreMedicalIndexValueRepo.Connection.DeleteAsync(medicalIndexList.FirstOrDefault());

            return new KeyValue<bool, string> { Key = result };
        }
    }
}

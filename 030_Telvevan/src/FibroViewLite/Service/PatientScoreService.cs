/*
 * Stores patient indicator values and turns them, together with an exam's stiffness and CAP
 * figures, into up to five clinical scores computed by ScoreCaculator. A scoring call first
 * validates the patient and the exam, then converts the gender, age and diabetes inputs. In one
 * transaction it inserts each score row, then a record row holding the comma-joined score ids,
 * then the raw values tagged with that record's id. Read methods rebuild view models by splitting
 * those ids and querying the score rows again. Deletes set IsDelete instead of removing rows, and
 * results travel in a nested KeyValue of status, message and payload.
 */
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Telvevan.Business.Interface;
using Telvevan.Business.Service;
using Dapper.Contrib.Extensions;
using Telvevan.Core.Data;
using Telvevan.Scores;

namespace Telvevan.FibroViewLite.Service
{
    /// <summary>
    /// Public methods share one reply shape. The outer Key is a KeyValue whose bool marks success
    /// and whose string holds a message, and the outer Value holds the payload. Early rejections
    /// set only the status and the message, which leaves the payload at its default. Most successes
    /// leave the message unset. The two injected fields are the only state the methods share.
    /// </summary>
    public class PatientScoreService : IPatientScoreService
    {
        /// <summary>
        /// Receives the insert id trace from CreateScoreMedicalIndexValue and the exceptions caught
        /// by the scoring, parameter and value-creation flows.
        /// </summary>
        private readonly ILogger _log;
        /// <summary>
        /// Supplies the repositories and BeginTransaction. Methods that open a transaction also
        /// wrap its Connection in a second using, so the connection is disposed when the block
        /// ends. Any later read in the same method goes through a repository instead.
        /// </summary>
        private IDbContext _dbContext;

        /// <summary>
        /// Both dependencies are stored without checks, so a null context only shows up as an
        /// exception at the first repository or transaction call.
        /// </summary>
        public PatientScoreService(ILogger log, IDbContext dbContext)
        {
            _log = log;
            _dbContext = dbContext;
        }

        /// <summary>
        /// 创建患者的医疗指标数据
        /// </summary>
        /// <param name="reqModel"></param>
        /// <returns></returns>
        public async Task<KeyValue<KeyValue<bool, string>, Core.Data.ScoreMedicalIndexValue>> CreateScoreMedicalIndexValue(ScoreMedicalIndexValueReq reqModel)
        {
            // The patient is looked up by ID before anything is written. A missing patient returns
            // false with the not-found message and a null payload, so no value row is created for
            // an unknown id.
            var patientList = await _dbContext.PatientRepo.FindAllAsync(p => p.ID == reqModel.PatientID);
            if(patientList == null || patientList.Count() == 0)
            {
                return new KeyValue<KeyValue<bool, string>, Core.Data.ScoreMedicalIndexValue>
                {
                    Key = new KeyValue<bool, string>
                    {
                        Key = false,
                        Value = "患者信息不存在,请输入正确的患者ID"
                    }
                };
            }

            // Only the caller's fields are copied, and ScoreCalRecordID is left unset. Values
            // created here are therefore not tied to any score record, and GetScoreCaculatorRecord
            // will not list them. CreateTime is stamped in UTC.
            var model = new Core.Data.ScoreMedicalIndexValue
            {
                MedicalIllustrateID = reqModel.MedicalIllustrateID,
                PatientID = reqModel.PatientID,
                Result = reqModel.Result,
                Notes = reqModel.Notes,
                CreateTime = DateTime.UtcNow
            };
            // Holds the identity that Dapper.Contrib returns. It stays 0 if the insert yields no
            // id, and that sends the method to the success-with-null-payload branch at the end.
            int newID = 0;
            //添加一条医疗数据
            using (IDbTransaction transaction = _dbContext.BeginTransaction())
            using (transaction.Connection)
            {
                // Any exception from the insert rolls back the transaction, and the exception
                // message is returned as the failure text instead of being thrown.
                try
                {
                    // For a single entity, InsertAsync returns the generated key. The key is
                    // copied to a variable declared outside the using block because the connection
                    // is disposed once the block exits.
                    var id = await transaction.Connection.InsertAsync<Core.Data.ScoreMedicalIndexValue>(model, transaction);
                    newID = id;
                    transaction.Commit();

                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    return new KeyValue<KeyValue<bool, string>, Core.Data.ScoreMedicalIndexValue>
                    {
                        Key = new KeyValue<bool, string>
                        {
                            Key = false,
                            Value = ex.Message ?? ""
                        }
                    };
                }
            }
            // Logged after the transaction block has been disposed, so the trace records the id
            // whether or not the reload below finds the row.
            _log.Debug(string.Format("PatientApi CreateScoreMedicalIndexValue [{0}]", newID));

            // The stored row is read back through the repository rather than returning the local
            // model, so the payload carries what the database holds for the new id. If the reload
            // finds nothing, FirstOrDefault gives a success status with a null payload.
            if (newID > 0)
            {
                var result = await _dbContext.ScoreMedicalIndexValueRepo.FindAllAsync(p => p.ID == newID);
                var rType = result ?? Enumerable.Empty<Core.Data.ScoreMedicalIndexValue>();
                return new KeyValue<KeyValue<bool, string>, Core.Data.ScoreMedicalIndexValue>
                {
                    Key = new KeyValue<bool, string>
                    {
                        Key = true,

                    },
                    Value = rType.FirstOrDefault()
                };
            }

            // Reached when the insert reported no positive id. The call still counts as a success
            // but carries no entity.
            return new KeyValue<KeyValue<bool, string>, Core.Data.ScoreMedicalIndexValue>
            {
                Key = new KeyValue<bool, string>
                {
                    Key = true,

                },
                Value = null
            };
        }

        /// <summary>
        /// 获取所有医疗指标的说明
        /// </summary>
        /// <returns></returns>
        public async Task<IEnumerable<Core.Data.ScoreMedicalIndexIllustrate>> GetIndexIllustrateList()
        {
            // Returns the full indicator description table without a status pair and without
            // filtering.
            return await _dbContext.ScoreMedicalIndexIllustrateRepo.FindAllAsync();
        }

        /// <summary>
        /// 获取所有的评分类型的说明
        /// </summary>
        /// <returns></returns>
        public async Task<IEnumerable<Core.Data.ScoreIllustrate>> GetScoreIllustrateList()
        {
            // Unwrapped read of the score descriptions. GetAllScoreIllustrates reads the same
            // repository but reports an empty table as a failure.
            return await _dbContext.ScoreIllustrateRepo.FindAllAsync();
        }

        /// <summary>
        /// 获取患者医疗数据
        /// </summary>
        /// <param name="illustrateID"></param>
        /// <param name="patientID"></param>
        /// <returns></returns>
        public async Task<KeyValue<KeyValue<bool, string>, IEnumerable<Core.Data.ScoreMedicalIndexValue>>> GetMedicalIndexValueList(int illustrateID, int patientID)
        {
            // Rejects an unknown patient with the same message as CreateScoreMedicalIndexValue
            // before any values are queried.
            var patientList = await _dbContext.PatientRepo.FindAllAsync(p => p.ID == patientID);
            if (patientList == null || patientList.Count() == 0)
            {
                return new KeyValue<KeyValue<bool, string>, IEnumerable<Core.Data.ScoreMedicalIndexValue>>
                {
                    Key = new KeyValue<bool, string>
                    {
                        Key = false,
                        Value = "患者信息不存在,请输入正确的患者ID"
                    }
                };
            }

            // Both conditions must match, so the list holds one patient's values for a single
            // indicator type. It includes rows from score records and from standalone inserts
            // alike. The payload may be empty while the status is still true.
            var result = await _dbContext.ScoreMedicalIndexValueRepo.FindAllAsync(p => p.MedicalIllustrateID == illustrateID && p.PatientID == patientID);
            return new KeyValue<KeyValue<bool, string>, IEnumerable<Core.Data.ScoreMedicalIndexValue>>
            {
                Key = new KeyValue<bool, string>
                {
                    Key = true,

                },
                Value = result
            };
        }

        /// <summary>
        /// 根据评分类型获取需要的医疗指标类型
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        public async Task<KeyValue<KeyValue<bool, string>, List<MedicalIndexIllustrateEnum>>> GetMedicTypeByScoreType(MedicTypeByScoreTypeReq req)
        {
            // A null request, a null type list and an empty type list all fail with the
            // empty-input message. A successful reply therefore always comes from at least one
            // requested type, although types outside the switch can still yield an empty list.
            if (req == null || req.ScoreTypes == null || req.ScoreTypes.Count <= 0)
            {
                return new KeyValue<KeyValue<bool, string>, List<MedicalIndexIllustrateEnum>>
                {
                    Key = new KeyValue<bool, string>
                    {
                        Key = false,
                        Value = "入参不能为空"
                    }
                };
            }

            // Collects the indicators needed across every requested score type.
            var result = new List<MedicalIndexIllustrateEnum>();

            // Each list names the lab indicators a score type needs, matching the request values
            // that GenerateScore checks. LSM and CAP come from the exam, and age, gender and
            // diabetes status come from the request's demographic fields, so none of them appear
            // here. FAST needs AST alone.
            List<MedicalIndexIllustrateEnum> fast = new List<MedicalIndexIllustrateEnum>
            {
                MedicalIndexIllustrateEnum.AST
            };

            List<MedicalIndexIllustrateEnum> amap = new List<MedicalIndexIllustrateEnum>
            {
                MedicalIndexIllustrateEnum.TBIL,
                MedicalIndexIllustrateEnum.ALB,
                MedicalIndexIllustrateEnum.PLT
            };

            List<MedicalIndexIllustrateEnum> fib4 = new List<MedicalIndexIllustrateEnum>
            {
                MedicalIndexIllustrateEnum.AST,
                MedicalIndexIllustrateEnum.ALT,
                MedicalIndexIllustrateEnum.PLT
            };

            // Agile 3+ and Agile 4 need the same three indicators, so requesting both adds nothing
            // beyond requesting either one.
            List<MedicalIndexIllustrateEnum> agile3 = new List<MedicalIndexIllustrateEnum>
            {
                MedicalIndexIllustrateEnum.ALT,
                MedicalIndexIllustrateEnum.AST,
                MedicalIndexIllustrateEnum.PLT
            };

            List<MedicalIndexIllustrateEnum> agile4 = new List<MedicalIndexIllustrateEnum>
            {
                MedicalIndexIllustrateEnum.ALT,
                MedicalIndexIllustrateEnum.AST,
                MedicalIndexIllustrateEnum.PLT
            };

            if (req.ScoreTypes!=null && req.ScoreTypes.Count() > 0)
            {
                // Each requested type merges its list into the result. A type not covered by the
                // switch is skipped without an error.
                foreach (var item in req.ScoreTypes)
                {
                    switch (item)
                    {
                        case ScoreIllustrateEnum.FAST:
                            // Union keeps the first-seen order and drops repeats. After FIB4 the
                            // result is AST, ALT, PLT, and a following AGILE3 adds nothing because
                            // all three are already present.
                            result = result.Union(fast).ToList();
                            break;
                        case ScoreIllustrateEnum.AMAP:
                            result = result.Union(amap).ToList();
                            break;
                        case ScoreIllustrateEnum.FIB4:
                            result = result.Union(fib4).ToList();
                            break;
                        case ScoreIllustrateEnum.AGILE3:
                            result = result.Union(agile3).ToList();
                            break;
                        case ScoreIllustrateEnum.AGILE4:
                            result = result.Union(agile4).ToList();
                            break;
                    }
                }

            }
            // The result is sorted by the enum's underlying value, so its order does not depend on
            // the order of the requested types.
            return new KeyValue<KeyValue<bool, string>, List<MedicalIndexIllustrateEnum>>
            {
                Key = new KeyValue<bool, string>
                {
                    Key = true,
                },
                Value = result.Distinct().OrderBy(p => p).ToList()
            };
        }

        /// <summary>
        /// 创建医疗指标记录
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        public async Task<KeyValue<KeyValue<bool, string>, PatientScoreViewModel>> CreatScoreMedicalIndexValueData(Core.Data.Model.ScoreCaculatorReq req)
        {

            // Stores the request's raw indicator values without computing any score. Gender, age
            // and diabetes status are converted the same way as in ScoreCaculatorNewest so that
            // GenerateScoreData can apply matching checks. No patient or exam lookup is done on
            // this path.
            uint? gender = null;
            uint? age = null;
            double? DM = null;
            // A known gender maps to 1 for Male and to 0 for any other value. A null or Unknow
            // gender stays null, which later fails the aMAP check.
            if (req.Gender != null)
            {
                if (req.Gender.Value != Gender.Unknow)
                {
                    gender = (req.Gender.Value == Gender.Male) ? (uint)1 : (uint)0;
                }
            }

            if (req.DateOfBirth != null)
            {
                // Age counts full years (CalculateAge).
                age = (uint)CalculateAge(req.DateOfBirth);
            }

            // The diabetes flag becomes 1 for true and 0 for false. A null flag stays null.
            if (req.DM != null)
            {
                DM = req.DM.Value ? 1 : 0;
            }
            using (var transaction = _dbContext.BeginTransaction())
            using (transaction.Connection)
            {
                try
                {
                    // Only builds text describing missing or invalid inputs. It neither throws for
                    // bad values nor stops the inserts below, so the caller receives both the
                    // saved values and the warnings.
                    GenerateScoreData(req, gender, age, DM,  out StringBuilder reqError);

                    var reqErrorStr = reqError.ToString();

                    // Returned as it is: this path fills no fields of the view model, so callers
                    // learn only the status and the warning text.
                    var result = new PatientScoreViewModel
                    {
                    };

                    List<Core.Data.ScoreMedicalIndexValue> medicalIndexValueList = new List<Core.Data.ScoreMedicalIndexValue>();

                    if (req.AST != null)
                    {
                        // AST must be positive to be stored, and zero or negative values are
                        // dropped without a message, here and in ScoreCaculatorNewest alike.
                        if (req.AST > 0)
                        {
                            medicalIndexValueList.Add(new Core.Data.ScoreMedicalIndexValue
                            {
                                MedicalIllustrateID = (int)(MedicalIndexIllustrateEnum.AST),
                                PatientID = req.PatientID,
                                Result = req.AST.Value,
                                CreateTime = DateTime.UtcNow
                            });
                        }
                    }

                    if (req.ALT != null)
                    {
                        if (req.ALT > 0)
                        {
                            medicalIndexValueList.Add(new Core.Data.ScoreMedicalIndexValue
                            {
                                MedicalIllustrateID = (int)(MedicalIndexIllustrateEnum.ALT),
                                PatientID = req.PatientID,
                                Result = req.ALT.Value,
                                CreateTime = DateTime.UtcNow
                            });
                        }
                    }

                    if (req.PLT != null)
                    {
                        // PLT is checked with >= 0, so a PLT of 0 is stored while an AST of 0 is
                        // not. GenerateScore applies the same bounds.
                        if (req.PLT >= 0)
                        {
                            medicalIndexValueList.Add(new Core.Data.ScoreMedicalIndexValue
                            {
                                MedicalIllustrateID = (int)(MedicalIndexIllustrateEnum.PLT),
                                PatientID = req.PatientID,
                                Result = req.PLT.Value,
                                CreateTime = DateTime.UtcNow
                            });
                        }
                    }

                    if (req.TBIL != null)
                    {
                        // TBIL also accepts 0, matching the TBIL >= 0 part of the aMAP validation.
                        if (req.TBIL >= 0)
                        {
                            medicalIndexValueList.Add(new Core.Data.ScoreMedicalIndexValue
                            {
                                MedicalIllustrateID = (int)(MedicalIndexIllustrateEnum.TBIL),
                                PatientID = req.PatientID,
                                Result = req.TBIL.Value,
                                CreateTime = DateTime.UtcNow
                            });
                        }
                    }

                    if (req.ALB != null)
                    {
                        // ALB needs a positive value, as the aMAP checks also require.
                        if (req.ALB > 0)
                        {
                            medicalIndexValueList.Add(new Core.Data.ScoreMedicalIndexValue
                            {
                                MedicalIllustrateID = (int)(MedicalIndexIllustrateEnum.ALB),
                                PatientID = req.PatientID,
                                Result = req.ALB.Value,
                                CreateTime = DateTime.UtcNow
                            });
                        }
                    }

                    //添加原始数据
                    if (medicalIndexValueList!=null && medicalIndexValueList.Count > 0)
                    {
                        // Dapper.Contrib inserts the list one element at a time under the given
                        // transaction. The call is skipped when no value passed its bound, so a
                        // request with no valid values commits an empty transaction.
                        await transaction.Connection.InsertAsync(medicalIndexValueList, transaction);
                    }
                    // The commit happens even when reqErrorStr is not empty, so the values that
                    // passed their bounds are saved alongside the warnings.
                    transaction.Commit();
                    // The warning text goes in the message slot of a success. An empty string only
                    // means the FAST and aMAP checks found nothing, because other score types are
                    // not checked on this path.
                    return new KeyValue<KeyValue<bool, string>, PatientScoreViewModel>
                    {
                        Key = new KeyValue<bool, string>
                        {
                            Key = true,
                            Value = reqErrorStr
                        },
                        Value = result
                    };
                }
                catch (Exception ex)
                {
                    // Rollback discards any values inserted so far. The exception is logged, and
                    // the caller gets a generic retry message with no payload.
                    transaction.Rollback();
                    _log.Error("ScoreCaculatorNewest error", ex);
                    return new KeyValue<KeyValue<bool, string>, PatientScoreViewModel>
                    {
                        Key = new KeyValue<bool, string>
                        {
                            Key = false,
                            Value = "生成评分失败,请稍后重试"
                        }
                    };

                }
            }
        }

        /// <summary>
        /// Returns the indicator value rows whose PatientID matches, across all indicators and
        /// records. The patient's existence is not checked, so an unknown id returns whatever the
        /// repository gives for it, with a true status.
        /// </summary>
        public async Task<KeyValue<KeyValue<bool, string>, IEnumerable<ScoreMedicalIndexValue>>> GetScoreParameter(int patientId)
        {
            try
            {
                var list = await _dbContext.ScoreMedicalIndexValueRepo.FindAllAsync(p => p.PatientID == patientId);
                return new KeyValue<KeyValue<bool, string>, IEnumerable<ScoreMedicalIndexValue>>
                {
                    Key = new KeyValue<bool, string>
                    {
                        Key = true,
                    },
                    Value = list
                };
            }catch(Exception ex)
            {
                // Repository exceptions are logged and turned into a false status with a generic
                // message instead of being thrown to the caller.
                _log.Error("GetScoreParameter error", ex);
                return new KeyValue<KeyValue<bool, string>, IEnumerable<ScoreMedicalIndexValue>>
                {
                    Key = new KeyValue<bool, string>
                    {
                        Key = false,
                        Value = "生成评分失败,请稍后重试"
                    }
                };
            }
        }

        /// <summary>
        /// Computes the requested scores for one patient from the request values plus the exam's
        /// LSM and CAP, then saves them. The checks run in order: patient id, score type list and
        /// exam UID first, then the patient row, then the exam, which must belong to that patient.
        /// An input that fails a score's checks does not abort the call. That score is left out,
        /// and its missing inputs are described in the message of a successful reply.
        /// </summary>
        public async Task<KeyValue<KeyValue<bool, string>, PatientScoreViewModel>> ScoreCaculatorNewest(Core.Data.Model.ScoreCaculatorReq req)
        {
            if (req.PatientID <= 0)
            {
                return new KeyValue<KeyValue<bool, string>, PatientScoreViewModel>
                {
                    Key = new KeyValue<bool, string>
                    {
                        Key = false,
                        Value = "患者ID不正确,请输入正确的患者ID"
                    }
                };
            }
            // An empty type list is refused up front. Otherwise GenerateScore would produce no
            // rows and the call would report success with nothing saved.
            if (req.ScoreTypeList == null || req.ScoreTypeList.Count == 0)
            {
                return new KeyValue<KeyValue<bool, string>, PatientScoreViewModel>
                {
                    Key = new KeyValue<bool, string>
                    {
                        Key = false,
                        Value = "需要生成的评分类型不能为空"
                    }
                };
            }

            // The exam UID is required because LSM and CAP come only from the exam. Without it,
            // FAST and both Agile scores could never pass their checks.
            if (string.IsNullOrEmpty(req.ExamUID))
            {
                return new KeyValue<KeyValue<bool, string>, PatientScoreViewModel>
                {
                    Key = new KeyValue<bool, string>
                    {
                        Key = false,
                        Value = "VelmeTec报告UID不能为空"
                    }
                };
            }

            //判断患者ID是否存在
            var patientList = await _dbContext.PatientRepo.FindAllAsync(p => p.ID == req.PatientID);
            // The patient row must exist, but its content is not used afterwards.
            if (patientList == null || patientList.Count() == 0)
            {
                return new KeyValue<KeyValue<bool, string>, PatientScoreViewModel>
                {
                    Key = new KeyValue<bool, string>
                    {
                        Key = false,
                        Value = "患者信息不存在,请输入正确的患者ID"
                    }
                };
            }

            Exam exam = null;
            double? LSM = null;
            double? CAP = null;
            uint? gender = null;
            uint? age = null;
            double? DM = null;

            if (!string.IsNullOrEmpty(req.ExamUID))
            {
                //判断inexam_uid是否存在
                var examList = await _dbContext.ExamRepo.FindAllAsync(p => p.ExamUID == req.ExamUID);
                // Only the first exam with this UID is used. A missing exam returns the UID error
                // from the else branch.
                if (examList != null && examList.Count() > 0)
                {
                    exam = examList.FirstOrDefault();
                    // The exam stores PatientId as text, which ToInt converts for the comparison.
                    // An exam with an empty PatientId, or one that converts to a different id, is
                    // rejected as belonging to another patient.
                    if (string.IsNullOrEmpty(exam.PatientId) || exam.PatientId.ToInt() != req.PatientID)
                    {
                        return new KeyValue<KeyValue<bool, string>, PatientScoreViewModel>
                        {
                            Key = new KeyValue<bool, string>
                            {
                                Key = false,
                                Value = $"该报告不属于患者ID为{req.PatientID}的报告,请输入正确的患者ID"
                            }
                        };
                    }
                    // LSM stays null when the exam has no stiffness median, which makes FAST and
                    // both Agile scores fail their checks.
                    if (exam.StiffnessMedian != null)
                    {
                        LSM = exam.StiffnessMedian.Value;
                    }
                    // When the enhanced-algorithm flag is true, EnhancedCapMean is used instead of
                    // CAPMedian, and a null in the chosen field becomes 0.0. For example, a
                    // flagged exam with a null EnhancedCapMean gives CAP 0.0. FAST requires CAP >
                    // 0, so the missing value is reported as a FAST error rather than passed on as
                    // null.
                    var capMedian = ((exam.IsEnhancedAlgorithm != null && exam.IsEnhancedAlgorithm.Value == true) ? exam.EnhancedCapMean : exam.CAPMedian) ?? 0.0;
                    CAP = capMedian;
                }
                else
                {
                    return new KeyValue<KeyValue<bool, string>, PatientScoreViewModel>
                    {
                        Key = new KeyValue<bool, string>
                        {
                            Key = false,
                            Value = "报告UID不正确,查找不到相应的报告信息"
                        }
                    };
                }
            }

            // Same gender mapping as in CreatScoreMedicalIndexValueData: Male gives 1 and any
            // other known value gives 0. A null or Unknow gender stays null, so aMAP and both
            // Agile scores report the gender error.
            if (req.Gender != null)
            {
                if (req.Gender.Value != Gender.Unknow)
                {
                    gender = (req.Gender.Value == Gender.Male) ? (uint)1 : (uint)0;
                }
            }

            if(req.DateOfBirth != null)
            {
                // Age counts full years, as the stored record Age (CalculateAge).
                age = (uint)CalculateAge(req.DateOfBirth);
            }

            // DM becomes 1 or 0. A null flag blocks both Agile scores, which require it.
            if (req.DM != null)
            {
                DM = req.DM.Value ? 1 : 0;
            }
            // All inserts below share this transaction, so the score rows, the record and the raw
            // values either commit together or roll back together.
            using (var transaction = _dbContext.BeginTransaction())
            using (transaction.Connection)
            {
                try
                {
                    // Computes each requested score whose inputs pass. calculationList and
                    // scoreResult line up one to one, and reqError collects a block of text for
                    // every score that could not be computed.
                    GenerateScore(req, LSM, CAP, gender, age, DM, out List<Core.Data.ScoreCalculation> calculationList, out List<KeyValue<ScoreIllustrateEnum, double>> scoreResult,  out StringBuilder reqError);

                    var reqErrorStr = reqError.ToString();

                    var result = new PatientScoreViewModel
                    {
                    };

                    // If no score passed its checks, nothing is inserted at all, not even the raw
                    // values. The transaction still commits, and the reply is a success whose
                    // payload is the empty view model and whose message lists the missing inputs.
                    if (calculationList != null && calculationList.Count > 0)
                    {
                        //添加评分
                        List<int> scoreCalculationIds = new List<int>();
                        // Rows are inserted one at a time so that each generated id can be kept.
                        // For calculations 41 and 42, the record later stores "41,42", which
                        // GetPatientScore and GetScoreCaculatorRecord split back into ids.
                        foreach (var item in calculationList)
                        {
                            var id = await transaction.Connection.InsertAsync(item, transaction);
                            scoreCalculationIds.Add(id);
                        }

                        // The record links the ids above to the patient and the exam, and it
                        // snapshots age, gender, DM and the worklist UID. A null DateOfBirth
                        // stores Age 0 through CalculateAge, even though no age-based score could
                        // be computed.
                        if(scoreCalculationIds != null && scoreCalculationIds.Count > 0)
                        {
                            //添加评分记录
                            var scoreCalculationRecordModel = new Core.Data.ScoreCalculationRecord
                            {
                                PatientID = req.PatientID,
                                ExamUID = req.ExamUID,
                                CalculationIds = string.Join(",",scoreCalculationIds),
                                CreateTime = DateTime.UtcNow,
                                Age = CalculateAge(req.DateOfBirth),
                                Gender = req.Gender,
                                DM = req.DM,
                                WorklistUid=req.WorklistUID
                            };
                            // The record's identity is needed both for the reply's RecordID and as
                            // ScoreCalRecordID on every raw value below, so this insert must come
                            // before them.
                            var id = await transaction.Connection.InsertAsync(scoreCalculationRecordModel, transaction);
                            scoreCalculationRecordModel.ID = id;

                            result.RecordID = id;
                            // CreateTime was stamped in UTC and is converted to local time only
                            // for the reply. The stored value stays in UTC.
                            result.DateTime = scoreCalculationRecordModel.CreateTime.ToLocalTime();
                            result.ScoreResult = scoreResult;
                            // The age returned and saved comes from CalculateAge, as the age given
                            // to the formulas.
                            result.Age = CalculateAge(req.DateOfBirth);
                            result.Gender = req.Gender;
                            result.DM = req.DM;
                            result.WorklistUid = req.WorklistUID;

                            //添加原始数据
                            List<Core.Data.ScoreMedicalIndexValue> medicalIndexValueList = new List<Core.Data.ScoreMedicalIndexValue>();

                            // Raw values use the same bounds as the non-scoring path: AST, ALT and
                            // ALB must be positive, while PLT and TBIL may be 0. A value that
                            // fails its bound is not saved, and it is reported only through the
                            // messages of scores that need it.
                            if (req.AST != null)
                            {
                                if (req.AST > 0)
                                {
                                    medicalIndexValueList.Add(new Core.Data.ScoreMedicalIndexValue
                                    {
                                        MedicalIllustrateID = (int)(MedicalIndexIllustrateEnum.AST),
                                        PatientID = req.PatientID,
                                        ScoreCalRecordID = id,
                                        Result = req.AST.Value,
                                        CreateTime = DateTime.UtcNow
                                    });
                                }
                            }

                            if (req.ALT != null)
                            {
                                if (req.ALT > 0)
                                {
                                    medicalIndexValueList.Add(new Core.Data.ScoreMedicalIndexValue
                                    {
                                        MedicalIllustrateID = (int)(MedicalIndexIllustrateEnum.ALT),
                                        PatientID = req.PatientID,
                                        ScoreCalRecordID=id,
                                        Result = req.ALT.Value,
                                        CreateTime = DateTime.UtcNow
                                    });
                                }
                            }

                            if (req.PLT != null)
                            {
                                if (req.PLT >= 0)
                                {
                                    medicalIndexValueList.Add(new Core.Data.ScoreMedicalIndexValue
                                    {
                                        MedicalIllustrateID = (int)(MedicalIndexIllustrateEnum.PLT),
                                        PatientID = req.PatientID,
                                        ScoreCalRecordID = id,
                                        Result = req.PLT.Value,
                                        CreateTime = DateTime.UtcNow
                                    });
                                }
                            }

                            if (req.TBIL != null)
                            {
                                if (req.TBIL >= 0)
                                {
                                    medicalIndexValueList.Add(new Core.Data.ScoreMedicalIndexValue
                                    {
                                        MedicalIllustrateID = (int)(MedicalIndexIllustrateEnum.TBIL),
                                        PatientID = req.PatientID,
                                        ScoreCalRecordID = id,
                                        Result = req.TBIL.Value,
                                        CreateTime = DateTime.UtcNow
                                    });
                                }
                            }

                            if (req.ALB != null)
                            {
                                if (req.ALB > 0)
                                {
                                    medicalIndexValueList.Add(new Core.Data.ScoreMedicalIndexValue
                                    {
                                        MedicalIllustrateID = (int)(MedicalIndexIllustrateEnum.ALB),
                                        PatientID = req.PatientID,
                                        ScoreCalRecordID = id,
                                        Result = req.ALB.Value,
                                        CreateTime = DateTime.UtcNow
                                    });
                                }
                            }

                            // All tagged values go in one batch insert. With no valid value the
                            // insert is skipped, which leaves a record with scores but no detail
                            // rows.
                            if(medicalIndexValueList != null && medicalIndexValueList.Count > 0)
                            {
                                await transaction.Connection.InsertAsync(medicalIndexValueList, transaction);
                            }
                        }
                    }

                    // The commit is reached whether or not any scores were computed. The message
                    // carries the collected error text, which is empty when every requested score
                    // was computed.
                    transaction.Commit();
                    return new KeyValue<KeyValue<bool, string>, PatientScoreViewModel>
                    {
                        Key = new KeyValue<bool, string>
                        {
                            Key = true,
                            Value = reqErrorStr?.ToString()
                        },
                        Value = result
                    };
                }
                catch (Exception ex)
                {
                    // Any database or calculation exception undoes every insert made in this call.
                    // The exception is logged and becomes a generic failure with no payload.
                    transaction.Rollback();
                    _log.Error("ScoreCaculatorNewest error", ex);
                    return new KeyValue<KeyValue<bool, string>, PatientScoreViewModel>
                    {                       
                        Key = new KeyValue<bool, string>
                        {
                            Key = false,
                            Value = "生成评分失败,请稍后重试"
                        }
                    };

                }
            }
        }

        /// <summary>
        /// Validation-only counterpart of GenerateScore, used when storing raw values. Only FAST
        /// and aMAP are checked, and any other requested type adds no text. FAST checks AST alone
        /// because this path has no exam and so no LSM or CAP. Messages end with spaces and each
        /// block ends with blank lines, not with the "\r\n" breaks that GenerateScore uses.
        /// </summary>
        private static void GenerateScoreData(Core.Data.Model.ScoreCaculatorReq req, uint? gender, uint? age, double? DM, out StringBuilder reqError)
        {
            reqError = new StringBuilder();
            //评分检查
            if (req.ScoreTypeList != null && req.ScoreTypeList.Count > 0)
            {
                foreach (var item in req.ScoreTypeList)
                {
                    switch (item)
                    {
                        // FAST is flagged when AST is missing or not positive, in a single line
                        // with no header.
                        case ScoreIllustrateEnum.FAST:
                            if (!(req.AST != null && req.AST.Value > 0))
                            {
                                reqError.Append($"AST值不能为空或小于0 ");
                                reqError.Append($"\n\n");
                            }
                            break;
                        case ScoreIllustrateEnum.AMAP:
                            // The full condition is tested once, then each part is tested again so
                            // that every failing input is named. For example, a null TBIL with an
                            // Unknow gender gives one block: the aMAP header, the TBIL message,
                            // the gender message, then a blank line.
                            if (!(req.TBIL != null && req.TBIL.Value >= 0 && req.ALB != null && req.ALB > 0 && req.PLT != null && req.PLT.Value >= 0 && age != null && gender != null))
                            {
                                reqError.Append("● 评分类型aMAP需要的如下参数不正确：");
                                if (!(req.TBIL != null && req.TBIL.Value >= 0))
                                {
                                    reqError.Append($"TBIL值不能为空或小于0 ");
                                }
                                if (!(req.ALB != null && req.ALB > 0))
                                {
                                    reqError.Append($"ALB值不能为空或小于0 ");
                                }
                                if (!(req.PLT != null && req.PLT.Value >= 0))
                                {
                                    reqError.Append($"PLT值不能为空或小于0 ");
                                }
                                if (age == null)
                                {
                                    reqError.Append($"患者出生日期不能为空  ");
                                }
                                if (gender == null)
                                {
                                    reqError.Append($"患者性别不能为空或不能为未知性别 ");
                                }
                                reqError.Append($"\n\n");
                            }
                            break;                        
                    }
                }
            }
        }

        /// <summary>
        /// Walks ScoreTypeList in order. For each type it either calls the matching ScoreCaculator
        /// method and appends one ScoreCalculation plus one scoreResult entry, or appends a text
        /// block listing every failing input. A type listed twice is computed twice and produces
        /// two rows. Types outside the five cases are ignored. All three outputs are always
        /// created, so callers can read them even when nothing was computed.
        /// </summary>
        private static void GenerateScore(Core.Data.Model.ScoreCaculatorReq req, double? LSM, double? CAP, uint? gender, uint? age, double? DM, out List<Core.Data.ScoreCalculation> scoreCalculationList, out List<KeyValue<ScoreIllustrateEnum, double>> scoreResult, out StringBuilder reqError  )
        {
            scoreCalculationList = new List<Core.Data.ScoreCalculation>();
            scoreResult = new List<KeyValue<ScoreIllustrateEnum, double>>();
            reqError = new StringBuilder();
            //评分计算
            if (req.ScoreTypeList != null && req.ScoreTypeList.Count > 0)
            {
                foreach (var item in req.ScoreTypeList)
                {
                    switch (item)
                    {
                        case ScoreIllustrateEnum.FAST:
                            // FAST needs positive LSM, CAP and AST. The returned object exposes
                            // the score through its FAST member, while the other calculators
                            // return a value that is used directly.
                            if (LSM != null && LSM.Value > 0 && CAP != null && CAP.Value > 0 &&
                                req.AST != null && req.AST.Value > 0)
                            {
                                var fastScore = ScoreCaculator.Fast(LSM.Value, CAP.Value, req.AST.Value);
                                scoreCalculationList.Add(new Core.Data.ScoreCalculation
                                {
                                    IllustrateID = (int)ScoreIllustrateEnum.FAST,
                                    PatientID = req.PatientID,
                                    Result = fastScore.FAST,
                                    CreateTime = DateTime.UtcNow
                                });
                                scoreResult.Add(new KeyValue<ScoreIllustrateEnum, double> { Key = ScoreIllustrateEnum.FAST, Value = fastScore.FAST });
                            }
                            else
                            {
                                // The failure block starts with a bullet header, then has one line
                                // per failing input, then a blank line. Every check is repeated so
                                // that all missing inputs are named at once, not only the first
                                // one.
                                reqError.Append("● Fast：\r\n");
                                if (!(LSM != null && LSM.Value > 0))
                                {
                                    reqError.Append($"LSM肝硬度值不能为空或小于0 \r\n");
                                }

                                if (!(CAP != null && CAP.Value > 0))
                                {
                                    reqError.Append($"CAP值不能为空或小于0 \r\n");
                                }

                                if (!(req.AST != null && req.AST.Value > 0))
                                {
                                    reqError.Append($"AST值不能为空或小于0 \r\n");
                                }
                                reqError.Append($"\n\n");
                            }
                            break;
                        case ScoreIllustrateEnum.AMAP:
                            if (req.TBIL != null && req.TBIL.Value >= 0 && req.ALB != null && req.ALB > 0 && req.PLT != null && req.PLT.Value >= 0 && age != null && gender != null)
                            {
                                // The condition has already confirmed that age and gender are
                                // present, so reading .Value here does not throw.
                                var mapScore = ScoreCaculator.CalculateAMAP((uint)age.Value, (uint)gender.Value, req.TBIL.Value, req.ALB.Value, req.PLT.Value);
                                scoreCalculationList.Add(new Core.Data.ScoreCalculation
                                {
                                    IllustrateID = (int)ScoreIllustrateEnum.AMAP,
                                    PatientID = req.PatientID,
                                    Result = mapScore,
                                    CreateTime = DateTime.UtcNow
                                });
                                scoreResult.Add(new KeyValue<ScoreIllustrateEnum, double> { Key = ScoreIllustrateEnum.AMAP, Value = mapScore });
                            }
                            else
                            {
                                reqError.Append("● aMAP：\r\n");
                                if (!(req.TBIL != null && req.TBIL.Value >= 0))
                                {
                                    reqError.Append($"TBIL值不能为空或小于0 \r\n");
                                }

                                if (!(req.ALB != null && req.ALB > 0))
                                {
                                    reqError.Append($"ALB值不能为空或小于0 \r\n");
                                }

                                if (!(req.PLT != null && req.PLT.Value >= 0))
                                {
                                    reqError.Append($"PLT值不能为空或小于0 \r\n");
                                }
                                if (age == null)
                                {
                                    reqError.Append($"患者出生日期不能为空  \r\n");
                                }
                                if (gender == null)
                                {
                                    reqError.Append($"患者性别不能为空或不能为未知性别 \r\n");
                                }
                                reqError.Append($"\n\n");
                            }
                            break;
                        case ScoreIllustrateEnum.FIB4:
                            // FIB-4 needs positive AST and ALT, a PLT of at least 0, and an age.
                            // Gender and diabetes status are not used, and a missing birth date is
                            // reported with the birth-date message.
                            if (req.AST != null && req.AST.Value > 0 && req.PLT != null && req.PLT.Value >= 0 && req.ALT != null && req.ALT.Value > 0 && age != null)
                            {
                                var fib4Score = ScoreCaculator.CalculateFIB4((uint)age.Value, req.AST.Value, req.PLT.Value, req.ALT.Value);
                                scoreCalculationList.Add(new Core.Data.ScoreCalculation
                                {
                                    IllustrateID = (int)ScoreIllustrateEnum.FIB4,
                                    PatientID = req.PatientID,
                                    Result = fib4Score,
                                    CreateTime = DateTime.UtcNow
                                });
                                scoreResult.Add(new KeyValue<ScoreIllustrateEnum, double> { Key = ScoreIllustrateEnum.FIB4, Value = fib4Score });
                            }
                            else
                            {
                                reqError.Append("● FIB-4：\r\n");
                                if (!(req.AST != null && req.AST.Value > 0))
                                {
                                    reqError.Append($"AST值不能为空或小于0 \r\n");
                                }
                                if (!(req.PLT != null && req.PLT.Value >= 0))
                                {
                                    reqError.Append($"PLT值不能为空或小于0 \r\n");
                                }
                                if (!(req.ALT != null && req.ALT.Value > 0))
                                {
                                    reqError.Append($"ALT值不能为空或小于0 \r\n");
                                }
                                if (age == null)
                                {
                                    reqError.Append($"患者出生日期不能为空  \r\n");
                                }
                                reqError.Append($"\n\n");
                            }
                            break;
                        case ScoreIllustrateEnum.AGILE3:
                            // Agile 3+ has the most requirements: LSM, AST, PLT, ALT, diabetes
                            // status, gender and age must all be present together.
                            if (LSM != null && LSM.Value > 0 && req.AST != null && req.AST.Value > 0 && req.PLT != null && req.PLT.Value >= 0 && req.ALT != null && req.ALT.Value > 0 && DM != null && gender != null && age != null)
                            {

                                var agile3Score = ScoreCaculator.CalculateAgile3(LSM.Value, req.PLT.Value, req.ALT.Value, req.AST.Value, DM.Value, (uint)gender.Value, (uint)age.Value);
                                scoreCalculationList.Add(new Core.Data.ScoreCalculation
                                {
                                    IllustrateID = (int)ScoreIllustrateEnum.AGILE3,
                                    PatientID = req.PatientID,
                                    Result = agile3Score,
                                    CreateTime = DateTime.UtcNow
                                });
                                scoreResult.Add(new KeyValue<ScoreIllustrateEnum, double> { Key = ScoreIllustrateEnum.AGILE3, Value = agile3Score });
                            }
                            else
                            {
                                reqError.Append("● Agile3+：\r\n");
                                if (!(LSM != null && LSM.Value > 0))
                                {
                                    reqError.Append($"LSM肝硬度值不能为空或小于0 \r\n");
                                }

                                if (!(req.AST != null && req.AST.Value > 0))
                                {
                                    reqError.Append($"AST值不能为空或小于0 \r\n");
                                }

                                if (!(req.PLT != null && req.PLT.Value >= 0))
                                {
                                    reqError.Append($"PLT值不能为空或小于0 \r\n");
                                }
                                if (!(req.ALT != null && req.ALT.Value > 0))
                                {
                                    reqError.Append($"ALT值不能为空或小于0 \r\n");
                                }
                                if (DM == null)
                                {
                                    reqError.Append($"患者是否患有糖尿病不能为空 \r\n");
                                }
                                if (age == null)
                                {
                                    reqError.Append($"患者出生日期不能为空  \r\n");
                                }
                                if (gender == null)
                                {
                                    reqError.Append($"患者性别不能为空或不能为未知性别 \r\n");
                                }
                                reqError.Append($"\n\n");
                            }
                            break;
                        case ScoreIllustrateEnum.AGILE4:
                            // Agile 4 needs the same inputs as Agile 3+ except age, so a missing
                            // birth date fails Agile 3+ but not Agile 4.
                            if (LSM != null && LSM.Value > 0 && req.AST != null && req.AST.Value > 0 && req.PLT != null && req.PLT.Value >= 0 && req.ALT != null && req.ALT.Value > 0 && DM != null && gender != null)
                            {
                                var agile4Score = ScoreCaculator.CalculateAgile4(LSM.Value, req.PLT.Value, req.ALT.Value, req.AST.Value, (uint)gender.Value, DM.Value);
                                scoreCalculationList.Add(new Core.Data.ScoreCalculation
                                {
                                    IllustrateID = (int)ScoreIllustrateEnum.AGILE4,
                                    PatientID = req.PatientID,
                                    Result = agile4Score,
                                    CreateTime = DateTime.UtcNow
                                });
                                scoreResult.Add(new KeyValue<ScoreIllustrateEnum, double> { Key = ScoreIllustrateEnum.AGILE4, Value = agile4Score });
                            }
                            else
                            {
                                // The Agile 4 block has no birth-date line because age is not one
                                // of its inputs.
                                reqError.Append("● Agile 4：\r\n");
                                if (!(LSM != null && LSM.Value > 0))
                                {
                                    reqError.Append($"LSM肝硬度值不能为空或小于0 \r\n");
                                }

                                if (!(req.AST != null && req.AST.Value > 0))
                                {
                                    reqError.Append($"AST值不能为空或小于0 \r\n");
                                }

                                if (!(req.PLT != null && req.PLT.Value >= 0))
                                {
                                    reqError.Append($"PLT值不能为空或小于0 \r\n");
                                }
                                if (!(req.ALT != null && req.ALT.Value > 0))
                                {
                                    reqError.Append($"ALT值不能为空或小于0 \r\n");
                                }
                                if (DM == null)
                                {
                                    reqError.Append($"患者是否患有糖尿病不能为空 \r\n");
                                }
                                if (gender == null)
                                {
                                    reqError.Append($"患者性别不能为空或不能为未知性别 \r\n");
                                }
                                reqError.Append($"\n\n");
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// 患者评分查询
        /// </summary>
        /// <param name="patientID"></param>
        /// <param name="examUID"></param>
        /// <returns></returns>
        public async Task<KeyValue<KeyValue<bool, string>, List<PatientScoreViewModel>>> GetPatientScore(int patientID, string examUID)
        {
            // Lists every non-deleted score record for one patient and one exam. The validation
            // mirrors ScoreCaculatorNewest: a positive patient id, a non-empty exam UID, an
            // existing patient, and an existing exam owned by that patient. A valid pair with no
            // records returns success with an empty list.
            List<PatientScoreViewModel> resultViewModelList = new List<PatientScoreViewModel>();
            if (patientID <= 0)
            {
                return new KeyValue<KeyValue<bool, string>, List<PatientScoreViewModel>>
                {
                    Key = new KeyValue<bool, string>
                    {
                        Key = false,
                        Value = "患者ID不正确,请输入正确的患者ID"
                    }
                };
            }

            if (string.IsNullOrEmpty(examUID))
            {
                return new KeyValue<KeyValue<bool, string>, List<PatientScoreViewModel>>
                {
                    Key = new KeyValue<bool, string>
                    {
                        Key = false,
                        Value = "VelmeTec报告UID不能为空"
                    }
                };
            }

            //判断患者ID是否存在
            var patientList = await _dbContext.PatientRepo.FindAllAsync(p => p.ID == patientID);
            if (patientList == null || patientList.Count() == 0)
            {
                return new KeyValue<KeyValue<bool, string>, List<PatientScoreViewModel>>
                {
                    Key = new KeyValue<bool, string>
                    {
                        Key = false,
                        Value = "患者信息不存在,请输入正确的患者ID"
                    }
                };
            }

            Exam exam;
            //判断examUID是否存在
            var examList = await _dbContext.ExamRepo.FindAllAsync(p => p.ExamUID == examUID);
            // As in scoring, only the first exam with the UID is kept, and it supplies LSM and CAP
            // for every record returned.
            if (examList != null && examList.Any())
            {
                exam = examList.FirstOrDefault();
                // A UID whose exam belongs to another patient is refused, so records cannot be
                // read across patients through a mismatched id and UID pair.
                if (string.IsNullOrEmpty(exam.PatientId) || exam.PatientId.ToInt() != patientID)
                {
                    return new KeyValue<KeyValue<bool, string>, List<PatientScoreViewModel>>
                    {
                        Key = new KeyValue<bool, string>
                        {
                            Key = false,
                            Value = $"该报告不属于患者ID为{patientID}的报告,请输入正确的患者ID"
                        }
                    };
                }
            }
            else
            {
                return new KeyValue<KeyValue<bool, string>, List<PatientScoreViewModel>>
                {
                    Key = new KeyValue<bool, string>
                    {
                        Key = false,
                        Value = "报告UID不正确,查找不到相应的报告信息"
                    }
                };
            }

            //根据患者ID查询相关的评分记录表数据
            using (var transaction = _dbContext.BeginTransaction())
            using (transaction.Connection)
            {
                // Runs on the transaction's connection with parameters bound by Dapper. The
                // IsDelete filter hides records removed by DeleteScoreRecordData.
                var sql = "SELECT *FROM score_calculation_record WHERE PatientID=@PatientID AND ExamUID=@ExamUID and IsDelete = 0;";
                IEnumerable<Core.Data.ScoreCalculationRecord> scoreCalculationRecordList = await transaction.Connection.QueryAsync<Core.Data.ScoreCalculationRecord>(sql, new { PatientID = patientID, ExamUID = examUID });
                if (scoreCalculationRecordList != null && scoreCalculationRecordList.Any())
                {
                    foreach (var item in scoreCalculationRecordList)
                    {
                        // A record with no stored ids is skipped rather than reported as empty.
                        if (!string.IsNullOrEmpty(item.CalculationIds))
                        {
                            //根据评分评分结构id查询具体的评分结果
                            sql = "SELECT *FROM score_calculation WHERE ID IN @Ids ;";
                            // The comma-joined ids are split with empty entries removed, so
                            // "41,42," gives 41 and 42. A non-numeric piece makes int.Parse throw,
                            // and this method has no catch.
                            var calculationIds = item.CalculationIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => int.Parse(s)).ToList();
                            // Dapper expands the id list for IN, so all of the record's score rows
                            // are fetched in one query.
                            var scoreCaluationRecordList = await transaction.Connection.QueryAsync<ScoreCalculation>(sql, new { Ids = calculationIds });
                            // A record whose score rows are all missing is left out of the list.
                            if (scoreCaluationRecordList != null && scoreCaluationRecordList.Any())
                            {
                                // DateTime is the stored CreateTime without the local-time
                                // conversion that ScoreCaculatorNewest applies. Age, Gender and DM
                                // come from the record's snapshot. CAP uses the same
                                // enhanced-or-median choice, with 0.0 for null.
                                PatientScoreViewModel model = new PatientScoreViewModel()
                                {
                                    RecordID = item.ID,
                                    DateTime = item.CreateTime,
                                    Age = item.Age,
                                    Gender = item.Gender,
                                    DM = item.DM,
                                    ReportStatus = item.ReportStatus,
                                    CAP = ((exam.IsEnhancedAlgorithm != null && exam.IsEnhancedAlgorithm.Value == true) ? exam.EnhancedCapMean : exam.CAPMedian) ?? 0.0,
                                };
                                // LSM keeps its default when the exam has no stiffness median.
                                if (exam.StiffnessMedian != null)
                                {
                                    model.LSM = exam.StiffnessMedian.Value;
                                }

                                List<KeyValue<ScoreIllustrateEnum, double>> scoreResult = new List<KeyValue<ScoreIllustrateEnum, double>>();
                                foreach (var i in scoreCaluationRecordList)
                                {
                                    // The stored IllustrateID is cast back to the score enum. Each
                                    // known score sets its named property and adds a scoreResult
                                    // entry, and an unknown id is ignored.
                                    switch ((ScoreIllustrateEnum)i.IllustrateID)
                                    {
                                        case ScoreIllustrateEnum.FAST:
                                            scoreResult.Add(new KeyValue<ScoreIllustrateEnum, double> { Key = ScoreIllustrateEnum.FAST, Value = i.Result });
                                            model.FAST = i.Result;
                                            break;
                                        case ScoreIllustrateEnum.AMAP:
                                            scoreResult.Add(new KeyValue<ScoreIllustrateEnum, double> { Key = ScoreIllustrateEnum.AMAP, Value = i.Result });
                                            model.AMAP = i.Result;
                                            break;
                                        case ScoreIllustrateEnum.FIB4:
                                            scoreResult.Add(new KeyValue<ScoreIllustrateEnum, double> { Key = ScoreIllustrateEnum.FIB4, Value = i.Result });
                                            model.FIB4 = i.Result;
                                            break;
                                        case ScoreIllustrateEnum.AGILE3:
                                            scoreResult.Add(new KeyValue<ScoreIllustrateEnum, double> { Key = ScoreIllustrateEnum.AGILE3, Value = i.Result });
                                            model.AGILE3 = i.Result;
                                            break;
                                        case ScoreIllustrateEnum.AGILE4:
                                            scoreResult.Add(new KeyValue<ScoreIllustrateEnum, double> { Key = ScoreIllustrateEnum.AGILE4, Value = i.Result });
                                            model.AGILE4 = i.Result;
                                            break;
                                    }
                                }
                                // If a record holds two rows of the same type, the named property
                                // keeps the later one while ScoreResult lists both, in row order.
                                model.ScoreResult = scoreResult;
                                resultViewModelList.Add(model);
                            }
                        }
                    }
                }
            }
            // Success is returned even when every record was skipped, with whatever list was
            // built.
            return new KeyValue<KeyValue<bool, string>, List<PatientScoreViewModel>>
            {
                Key = new KeyValue<bool, string>
                {
                    Key = true,
                },
                Value = resultViewModelList
            };
        }

        /// <summary>
        /// 查询单条评分记录
        /// </summary>
        /// <param name="recordID"></param>
        /// <returns></returns>
        public async Task<KeyValue<KeyValue<bool, string>, ScoreCaculatorRecordModel>> GetScoreCaculatorRecord(int recordID)
        {
            // Rejects ids that are not positive. A positive id that matches no live record still
            // returns success with an empty model, so callers must check the model's fields rather
            // than the status.
            if (recordID <= 0)
            {
                return new KeyValue<KeyValue<bool, string>, ScoreCaculatorRecordModel>
                {
                    Key = new KeyValue<bool, string>
                    {
                        Key = false,
                        Value = "评分计算记录ID入参不正确"
                    }
                };
            }

            ScoreCaculatorRecordModel result = new ScoreCaculatorRecordModel();
            // Queries run on the transaction's connection, except the exam lookup, which goes
            // through the repository.
            using (var transaction = _dbContext.BeginTransaction())
            using (transaction.Connection)
            {
                string sql = "SELECT *FROM score_calculation_record WHERE ID=@ID and IsDelete = false;";
                // QueryFirstOrDefaultAsync yields null when the id is absent or the record is
                // soft-deleted, and then all of the filling below is skipped.
                var recordModel = await transaction.Connection.QueryFirstOrDefaultAsync<Core.Data.ScoreCalculationRecord>(sql, new { ID = recordID });
                if (recordModel != null)
                {
                    result.ScoreTime = recordModel.CreateTime;
                    // CAP值和LSM值计算
                    var examList = await _dbContext.ExamRepo.FindAllAsync(p => p.ExamUID == recordModel.ExamUID && p.PatientId == recordModel.PatientID.ToString());
                    // The exam is matched on both the UID and the record's patient id as text. If
                    // no exam matches, LSM and CAP keep their defaults.
                    if (examList != null && examList.Count() > 0)
                    {
                        var exam = examList.FirstOrDefault();
                        if (exam.StiffnessMedian != null)
                        {
                            result.LSM = exam.StiffnessMedian.Value;
                        }
                        // Same CAP choice as elsewhere: EnhancedCapMean when the flag is true,
                        // otherwise CAPMedian, and 0.0 when the chosen value is null.
                        result.CAP = ((exam.IsEnhancedAlgorithm != null && exam.IsEnhancedAlgorithm.Value == true) ? exam.EnhancedCapMean : exam.CAPMedian) ?? 0.0;
                    }

                    sql = "SELECT *FROM score_calculation WHERE ID IN @Ids;";
                    // A null CalculationIds is treated as an empty string, which gives an empty id
                    // list for the IN query.
                    var calculationIds = (recordModel.CalculationIds ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => int.Parse(s)).ToList();
                    var scoreCalculationList = await transaction.Connection.QueryAsync<ScoreCalculation>(sql, new { Ids = calculationIds });
                    if (scoreCalculationList != null && scoreCalculationList.Count() > 0)
                    {
                        foreach (var item in scoreCalculationList)
                        {
                            // Each score row adds its type to ScoreTypeList and sets the matching
                            // property, so the list tells the caller which properties were filled.
                            switch ((ScoreIllustrateEnum)item.IllustrateID)
                            {
                                case ScoreIllustrateEnum.FAST:
                                    result.ScoreTypeList.Add(ScoreIllustrateEnum.FAST);
                                    result.FAST = item.Result;
                                    break;
                                case ScoreIllustrateEnum.AMAP:
                                    result.ScoreTypeList.Add(ScoreIllustrateEnum.AMAP);
                                    result.AMAP = item.Result;
                                    break;
                                case ScoreIllustrateEnum.FIB4:
                                    result.ScoreTypeList.Add(ScoreIllustrateEnum.FIB4);
                                    result.FIB4 = item.Result;
                                    break;
                                case ScoreIllustrateEnum.AGILE3:
                                    result.ScoreTypeList.Add(ScoreIllustrateEnum.AGILE3);
                                    result.AGILE3 = item.Result;
                                    break;
                                case ScoreIllustrateEnum.AGILE4:
                                    result.ScoreTypeList.Add(ScoreIllustrateEnum.AGILE4);
                                    result.AGILE4 = item.Result;
                                    break;
                            }
                        }
                    }

                    // Raw indicator rows are found through ScoreCalRecordID, so only values saved
                    // by ScoreCaculatorNewest for this record appear. Values from the other insert
                    // paths carry no record id.
                    sql = "SELECT *FROM score_medicalIndex_value where ScoreCalRecordID=@RecordID";
                    var scoreMedicalIndexValueList = await transaction.Connection.QueryAsync<Core.Data.ScoreMedicalIndexValue>(sql, new { RecordID = recordID });
                    if (scoreMedicalIndexValueList != null && scoreMedicalIndexValueList.Count() > 0)
                    {
                        // Each row becomes a pair of type and value, with the type cast from its
                        // MedicalIllustrateID.
                        result.ScoreDetail = scoreMedicalIndexValueList.Select(p => new ScoreMedicalIndexValueRes { MedicalType = (MedicalIndexIllustrateEnum)p.MedicalIllustrateID, Result = p.Result }).ToList();
                    }
                }

                return new KeyValue<KeyValue<bool, string>, ScoreCaculatorRecordModel>
                {
                    Key = new KeyValue<bool, string>
                    {
                        Key = true,
                    },
                    Value = result
                };
            }
        }

        /// <summary>
        /// 根据评分计算记录ID，查询相应的评分计算记录信息
        /// </summary>
        /// <param name="recordId"></param>
        /// <returns></returns>
        public async Task<KeyValue<KeyValue<bool, string>, Core.Data.ScoreCalculationRecord>> GetScoreCaculatorDataByRecordID(int recordId)
        {
            // Returns the stored record itself. A missing or soft-deleted record gives a false
            // status with no message and a null payload. A non-positive id also fails, but with a
            // message.
            if (recordId <= 0)
            {
                return new KeyValue<KeyValue<bool, string>, Core.Data.ScoreCalculationRecord>
                {
                    Key = new KeyValue<bool, string>
                    {
                        Key = false,
                        Value = "评分计算记录ID入参不正确"
                    }
                };
            }

            string sql = "SELECT *FROM score_calculation_record WHERE ID=@ID and IsDelete = false;";
            // Runs directly on the repository's connection, with no transaction.
            var recordModel = await _dbContext.ScoreCalculationRepo.Connection.QueryFirstOrDefaultAsync<Core.Data.ScoreCalculationRecord>(sql, new { ID = recordId });
            if (recordModel != null)
            {
                return new KeyValue<KeyValue<bool, string>, Core.Data.ScoreCalculationRecord>
                {
                    Key = new KeyValue<bool, string>
                    {
                        Key = true,
                    },
                    Value = recordModel
                };
            }
            return new KeyValue<KeyValue<bool, string>, Core.Data.ScoreCalculationRecord>
            {
                Key = new KeyValue<bool, string>
                {
                    Key = false,
                },
                Value = recordModel
            };
        }

        /// <summary>
        /// 更新医疗指标值
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public async Task<KeyValue<bool, string>> UpdateMedicalIndexValue(Core.Data.ScoreMedicalIndexValueEditReq model)
        {
            // The new value must be positive, so this edit path refuses 0 even for PLT and TBIL,
            // which the insert paths accept.
            if (model.ID <= 0)
            {
                return new KeyValue<bool, string>
                {
                    Key = false,
                    Value = "参数ID不正确"
                };
            }
            if (model.Result <= 0)
            {
                return new KeyValue<bool, string>
                {
                    Key = false,
                    Value = "医疗指标值不能少于等于0"
                };
            }

            // The row is loaded by id first, so that only Result, Notes and CreateTime change. The
            // other columns, including ScoreCalRecordID, are written back as they were read.
            var list = await _dbContext.ScoreMedicalIndexValueRepo.FindAllAsync(p => p.ID == model.ID);
            if (list == null || list.Count() <= 0)
            {
                return new KeyValue<bool, string>
                {
                    Key = false,
                    Value = "参数ID不正确,没有该患者的医疗指标数据"
                };
            }

            var oldModel = list.FirstOrDefault();
            oldModel.Result = model.Result;
            oldModel.Notes = model.Notes;
            // CreateTime is overwritten with the edit time in UTC, so afterwards it shows when the
            // row was last changed rather than when it was created.
            oldModel.CreateTime = DateTime.UtcNow;

            // UpdateAsync reports whether a row was updated. That bool becomes the status, and no
            // message is set.
            var result = await _dbContext.ScoreMedicalIndexValueRepo.Connection.UpdateAsync(oldModel);
            return new KeyValue<bool, string>
            {
                Key = result
            };
        }

        /// <summary>
        /// 删除医疗指标值
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<KeyValue<bool, string>> DeleteMedicalIndexValue(int id)
        {
            // Uses the same id and lookup checks and the same messages as UpdateMedicalIndexValue.
            // Sets IsDelete on the loaded entities before the emptiness check, then saves the
            // first one with UpdateAsync, whose bool becomes the status.
            if (id <= 0)
            {
                return new KeyValue<bool, string>
                {
                    Key = false,
                    Value = "参数ID不正确"
                };
            }

            var list = await _dbContext.ScoreMedicalIndexValueRepo.FindAllAsync(p => p.ID == id);
            list.ToList().ForEach(q => { q.IsDelete = true; });
            if (list == null || list.Count() <= 0)
            {
                return new KeyValue<bool, string>
                {
                    Key = false,
                    Value = "参数ID不正确,没有该患者的医疗指标数据"
                };
            }
            var result = await _dbContext.ScoreMedicalIndexValueRepo.Connection.UpdateAsync(list.FirstOrDefault());
            return new KeyValue<bool, string>
            {
                Key = result
            };
        }

        /// <summary>
        /// 获取所有的评分计算说明
        /// </summary>
        /// <returns></returns>
        public async Task<KeyValue<KeyValue<bool, string>, IEnumerable<ScoreIllustrate>>> GetAllScoreIllustrates()
        {
            // Wrapped read of the score descriptions. Unlike GetScoreIllustrateList, an empty
            // table gives a false status with an explanatory message.
            var list = await _dbContext.ScoreIllustrateRepo.FindAllAsync();
            if (list == null || list.Count() <= 0)
            {
                return new KeyValue<KeyValue<bool, string>, IEnumerable<ScoreIllustrate>>
                {
                    Key = new KeyValue<bool, string>
                    {
                        Key = false,
                        Value = "说明表为空或说明表不存在，请检查错误",
                    },
                };
            }
            return new KeyValue<KeyValue<bool, string>, IEnumerable<ScoreIllustrate>>
            {
                Key = new KeyValue<bool, string>
                {
                    Key = true,

                },
                Value = list
            };
        }

        /// <summary>
        /// Returns the number of completed years between the birth date and the local current date,
        /// or 0 when no date is given. The year difference is reduced by one if this year's
        /// birthday has not come yet.
        /// </summary>
        public int CalculateAge(DateTime? birthDate)
        {
            if (birthDate == null)
            {
                return 0;
            }

            DateTime currentDate = DateTime.Now;
            int age = currentDate.Year - birthDate.Value.Year;

            // Example: a year difference of 24, with a birth on month 6 day 15 and a current date
            // of month 6 day 14, gives 23; on day 15 it stays 24. A birth on the 29th of February
            // is treated as reached on the 1st of March in non-leap years.
            if (currentDate.Month < birthDate.Value.Month ||
                (currentDate.Month == birthDate.Value.Month && currentDate.Day < birthDate.Value.Day))
            {
                age--;
            }

            return age; ;
        }

        /// <summary>
        /// 删除评分记录
        /// </summary>
        /// <param name="recordId"></param>
        /// <returns></returns>
        public async Task<KeyValue<bool, string>> DeleteScoreRecordData(int recordId)
        {
            // Soft delete of a score record: only the record's IsDelete flag changes. Its score
            // rows and raw values stay in place but are no longer listed by GetPatientScore or
            // GetScoreCaculatorRecord. Deleting the same id twice fails the second time because
            // the lookup excludes deleted records.
            if (recordId <= 0)
            {
                return new KeyValue<bool, string>
                {
                    Key = false,
                    Value = "评分计算记录ID入参不正确"
                };
            }

            string sql = "SELECT *FROM score_calculation_record WHERE ID=@ID and IsDelete = false;";
            var recordModel = await _dbContext.ScoreCalculationRepo.Connection.QueryFirstOrDefaultAsync<Core.Data.ScoreCalculationRecord>(sql, new { ID = recordId });
            if (recordModel == null)
            {
                return new KeyValue<bool, string>
                {
                    Key = false,
                    Value = $"删除失败 - RecordId:{recordId}"
                };
            }
            // UpdateAsync writes every column of the loaded entity, so IsDelete is the only value
            // that differs from the stored row.
            recordModel.IsDelete = true;
            var result = await _dbContext.ScoreCalculationRepo.Connection.UpdateAsync(recordModel);
            if (result)
            {
                return new KeyValue<bool, string>
                {
                    Key = true,
                    Value = $"删除成功 - RecordId:{recordId}"
                };
            }
            else
            {
                return new KeyValue<bool, string>
                {
                    Key = false,
                    Value = $"删除失败 - RecordId:{recordId}"
                };
            }
        }

        /// <summary>
        /// 更新评分记录状态
        /// </summary>
        /// <param name="scoreCalculationRecord"></param>
        /// <returns></returns>
        public async Task<KeyValue<bool, string>> UpdateScoreRecordIdData(PatientScoreViewModel scoreCalculationRecord)
        {
            // Only ReportStatus is copied from the view model onto the stored record, and every
            // other field the caller sends is ignored. The record must exist and must not be
            // deleted.
            if (scoreCalculationRecord!=null)
            {
                string sql = "SELECT *FROM score_calculation_record WHERE ID=@ID and IsDelete = false;";
                var recordModel = await _dbContext.ScoreCalculationRepo.Connection.QueryFirstOrDefaultAsync<Core.Data.ScoreCalculationRecord>(sql, new { ID = scoreCalculationRecord.RecordID });
                if (recordModel == null)
                {
                    return new KeyValue<bool, string>
                    {
                        Key = false,
                        Value = $"更新失败 - RecordId:{scoreCalculationRecord.RecordID}"
                    };
                }
                recordModel.ReportStatus = scoreCalculationRecord.ReportStatus;
                var result = await _dbContext.ScoreCalculationRepo.Connection.UpdateAsync(recordModel);
                if (result)
                {
                    return new KeyValue<bool, string>
                    {
                        Key = true,
                        Value = $"更新成功 - RecordId:{scoreCalculationRecord.RecordID}"
                    };
                }
                else
                {
                    return new KeyValue<bool, string>
                    {
                        Key = false,
                        Value = $"更新失败 - RecordId:{scoreCalculationRecord.RecordID}"
                    };
                }
            }
            // A null argument falls through to this failure. The null-conditional operator leaves
            // the id part of the message empty.
            return new KeyValue<bool, string>
            {
                Key = false,
                Value = $"更新失败 - RecordId:{scoreCalculationRecord?.RecordID}"
            };       
        }

    }
}

/*
 * Turns one inbound message dictionary into at most one Worklist with its Patient, saves it
 * through IWorklistService, and can also store liver score inputs. Process drives the flow:
 * ParseWorklist calls MapWorklist, which reads each field through TryGetValue so that every KEY_*
 * name is resolved through the field mappings in FsWorklistWriterSetting rather than looked up
 * directly. Depending on the update types in the setting, MapWorklist either starts from an
 * existing worklist or patient or builds new ones. After a successful save, questionnaire answers
 * in the message trigger two score requests to IPatientScoreService: one built from the answers,
 * one from the mapped SCORE_* fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Telvevan.Core.Connectivity;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Model;
using Telvevan.FibroViewLite.Client;
using System.Threading.Tasks;
using Telvevan.FibroViewLite.Connectivity;
using Telvevan.FSConnect.Localization;
using Dapper;
using Dapper.Contrib.Extensions;
using System.Threading;
using Telvevan.FibroViewLite.Connectivity.Processors;
using System.Globalization;

namespace Telvevan.FibroViewLite.Connectivity.Processors
{
    /// <summary>
    /// Outbound processor of the DBWriter kind that writes worklists and patients from a channel
    /// message. Its only state is the setting passed to the constructor, so the same instance can
    /// run many messages as long as the setting is not changed.
    /// </summary>
    internal class FsWorklistWriter : IOutBoundProcessor
    {
        /// <summary>
        /// These KEY_* values are logical field names, not dictionary keys. TryGetValue first looks
        /// each one up in the setting's mappings and then reads the mapped key or constant, so a
        /// key with no mapping is never read from the message even if the message holds a field
        /// with that exact name.
        /// </summary>
        [LocalizedDescription("FsWorklistWriter_Comments_KEY_UID", typeof(Resources))]
        internal const string KEY_UID = "UID";
        internal const string KEY_ORIGIN = "ORIGIN";
        internal const string KEY_ESCLOUDWORKLISTID = "ESCLOUDWORKLISTID";
        internal const string KEY_EMRMESSAGEID = "EMRMESSAGEID";
        internal const string KEY_COMMENT = "COMMENT";
        internal const string KEY_ISARRIVED = "ISARRIVED";
        [LocalizedDescription("FsWorklistWriter_Comments_KEY_STATUS", typeof(Resources))]
        internal const string KEY_STATUS = "STATUS";
        internal const string KEY_TIMEARRIVAL = "TIMEARRIVAL";
        internal const string KEY_TIMEBEGIN = "TIMEBEGIN";
        internal const string KEY_TIMEEND = "TIMEEND";
        [LocalizedDescription("FsWorklistWriter_Comments_KEY_PATIENTID", typeof(Resources))]
        internal const string KEY_PATIENTID = "PATIENTID";
        internal const string KEY_SENDINGAPPLICATION = "SENDINGAPPLICATION";
        internal const string KEY_TARGETDEVICE = "TARGETDEVICE";
        internal const string KEY_ACTIVE = "ACTIVE";
        internal const string KEY_FIRSTNAME = "FIRSTNAME";
        internal const string KEY_LASTNAME = "LASTNAME";
        internal const string KEY_CODE = "CODE";
        internal const string KEY_ESCLOUDPATIENTID = "ESCLOUDPATIENTID";
        internal const string KEY_DATEOFBIRTH = "DATEOFBIRTH";
        internal const string KEY_DICOMATTITLE = "DICOMATTITLE";
        internal const string KEY_DICOMPATIENTUID = "DICOMPATIENTUID";
        internal const string KEY_PATIENTUID = "PATIENTUID";
        internal const string KEY_DSPATIENTUID = "DSPATIENTUID";
        internal const string KEY_GENDER = "GENDER";
        internal const string KEY_HEIGHT = "HEIGHT";
        internal const string KEY_WEIGHT = "WEIGHT";
        internal const string KEY_DOCTOR = "DOCTOR";
        internal const string KEY_CONTACT = "CONTACT";
        internal const string KEY_DELETE = "DELETE";
        internal const string KEY_INPATIENTNO = "INPATIENTNO";
        internal const string KEY_OUTPATIENTNO = "OUTPATIENTNO";
        internal const string KEY_CHECKUPPATIENTNO = "CHECKUPPATIENTNO";
        internal const string KEY_BEDNO = "BEDNO";
        internal const string KEY_PATIENTTYPE = "PATIENTTYPE";
        internal const string KEY_APPLYDEPTCODE = "APPLYDEPTCODE";
        internal const string KEY_APPLYDEPTNAME = "APPLYDEPTNAME";
        internal const string KEY_APPLYDOCNO = "APPLYDOCNO";
        internal const string KEY_APPLYDOCNAME = "APPLYDOCNAME";
        internal const string KEY_OPDEPTCODE = "OPDEPTCODE";
        internal const string KEY_OPDEPTNAME = "OPDEPTNAME";
        internal const string KEY_OPERATORNO = "OPERATORNO";
        internal const string KEY_OPERATORNAME = "OPERATORNAME";
        internal const string KEY_EXAMTYPECODE = "EXAMTYPECODE";
        internal const string KEY_EXAMTYPENAME = "EXAMTYPENAME";
        internal const string KEY_DATAFIELD1 = "DATAFIELD1";
        internal const string KEY_DATAFIELD2 = "DATAFIELD2";
        internal const string KEY_LONGDATAFIELD = "LONGDATAFIELD";
        internal const string KEY_HOSPITALCARDNO = "HOSPITALCARDNO";
        internal const string KEY_AREACODE = "AREACODE";
        internal const string KEY_AREANAME = "AREANAME";
        internal const string KEY_INDICATION = "INDICATION";
        internal const string KEY_DICOMSTUDYINSTANCEID = "DICOMSTUDYINSTANCEID";
        internal const string KEY_DICOMACCESSIONNUMBER = "DICOMACCESSIONNUMBER";
        internal const string KEY_ESPASS = "ESPASS";
        internal const string KEY_PATIENT_DATAFIELD1 = "PATIENT_DATAFIELD1";
        internal const string KEY_PATIENT_DATAFIELD2 = "PATIENT_DATAFIELD2";
        internal const string KEY_PATIENT_LONGFIELD = "PATIENT_LONGFIELD";
        internal const string KEY_CHARGESTATE = "CHARGESTATE";
        #region EDC相关字段
        /// <summary>
        /// Keys for the EDC identifiers and institution stored on the worklist; institution id is
        /// kept only when it parses as an int.
        /// </summary>
        [LocalizedDescription("Fs_KEY_WORKLIST_EDCSUBJECTID", typeof(Resources))]
        internal const string KEY_WORKLIST_EDCSUBJECTID = "EDCSUBJECTID";
        [LocalizedDescription("Fs_KEY_WORKLIST_EDCPROJECTID", typeof(Resources))]
        internal const string KEY_WORKLIST_EDCPROJECTID = "EDCPROJECTID";
        internal const string KEY_WORKLIST_EDCFOLLOWUPID = "EDCFOLLOWUPID";
        internal const string KEY_WORKLIST_INSTITUTIONID = "INSTITUTIONID";
        #endregion

        #region 检查报告转CV相关字段
        /// <summary>
        /// Keys read only by ExecuteScoreData, which sends the mapped values as inputs to the APRI
        /// and FIB4 score calculation.
        /// </summary>
        internal const string KEY_SCORE_AST = "SCORE_AST";
        internal const string KEY_SCORE_ALT = "SCORE_ALT";
        internal const string KEY_SCORE_ALB = "SCORE_ALB";
        internal const string KEY_SCORE_TBIL = "SCORE_TBIL";
        internal const string KEY_SCORE_PLT = "SCORE_PLT";
        #endregion

        /// <summary>
        /// Holds the update types, the optional date format list and the field mappings that every
        /// TryGetValue call consults.
        /// </summary>
        private FsWorklistWriterSetting _setting;

        /// <summary>
        /// The setting is stored as given and returned unchanged by GetSetting.
        /// </summary>
        public FsWorklistWriter(FsWorklistWriterSetting setting)
        {
            _setting = setting;
        }

        /// <summary>
        /// Fixed identifier reported for this processor, independent of the setting.
        /// </summary>
        public string Name
        {
            get
            {
                return "OutBound.FsWorklistWriter";
            }
        }

        /// <summary>
        /// Always reports DBWriter as the outbound method.
        /// </summary>
        public OutBoundMethod Type
        {
            get
            {
                return OutBoundMethod.DBWriter;
            }
        }


        /// <summary>
        /// An empty Data dictionary is treated as a duplicate and completed as a success without
        /// calling any service. A failed worklist save leaves the message unsuccessful and not
        /// Completed. Every other path also ends Completed and successful; mapping
        /// failures are reported only through cxt.Abort inside MapWorklist.
        /// </summary>
        public async System.Threading.Tasks.Task Process(ChannelContext context, JobMessage message)
        {
            // No fields means nothing to map, so the message is closed as a duplicate before any
            // service is resolved.
            if (message.Data.Count <= 0)
            {
                context.Info($"Start processing message[{message.ID}]");
                context.Info($"  message[{message.ID}] duplicated.");
                message.IsSuccess = true;
                message.Status = JobStatus.Completed;
                return;
            }

            context.Info($"Start processing message[{message.ID}]");
            context.Info($"ExternalId {message.ExternalId }]");
            // Both update types go into the mapping, where they decide whether existing records
            // are reused, and then into the service call, which receives them in patient, worklist
            // order.
            var patientUpdateType = _setting.PatientUpdateType;
            var worklistUpdateType = _setting.WorklistUpdateType;
            var wlsvc = context.Container.Resolve<Business.Interface.UserCase.Interface.IWorklistService>();
            // Returns a list of zero or one worklists; it is empty when mapping gives no LastName
            // and no Code for the patient.
            var worklists = await ParseWorklist(message.ID, message.Data, context, context.Channel.Name, worklistUpdateType, patientUpdateType);

            // An empty list is not an error: the message still reaches the score step and ends
            // Completed.
            if (worklists != null && worklists.Any())
            {
                context.Info($"{worklists.Count()} Worklist(s) parsed from message, Calling worklist service.");
                // The save result decides the outcome; on false the method returns before the
                // score steps, so no scores are written for an unsaved worklist.
                var done = await wlsvc.CreateOrUpdate(worklists, patientUpdateType, worklistUpdateType);
                context.Info($"IsSuccess:{done}, {worklists?.Count()} Worklist(s) been added/updated.");
                if (!done)
                {
                    context.Error($"Worklist service failed to save message[{message.ID}].");
                    message.IsSuccess = false;
                    return;
                }
            }
            else
            {
                context.Info($"IsSuccess:true, zero Worklist been added/updated.");
            }

            // Read straight from the message under a fixed key, bypassing the field mappings that
            // every other field goes through.
            var qas = message.Data.GetValue<List<QuestionnaireAnswer>>("questionnaireAnswers");
            if (qas != null && qas.Count > 0)
            {
                // The boolean result is not checked. When no worklist was parsed, FirstOrDefault
                // gives null and ProcessESCloudScore returns false without calling the score
                // service.
                await ProcessESCloudScore(context, qas, worklists.FirstOrDefault());
                // Runs after the answer-based request and only when answers exist, so mapped
                // SCORE_* values alone do not create a score record.
                await ExecuteScoreData(message.Data, worklists, context);
            }

            message.IsSuccess = true;
            message.Status = JobStatus.Completed;
        }

        /// <summary>
        /// Builds one APRI/FIB4 request from questionnaire answers and the worklist's patient. It
        /// returns true only when the score service reports success; a missing worklist or patient
        /// returns false with nothing logged.
        /// </summary>
        private async Task<bool> ProcessESCloudScore(
          ChannelContext context,
          List<QuestionnaireAnswer> questionnaireAnswers,
          Worklist worklist
        )
        {
            // Each value is taken from the first answer whose title contains the marker anywhere,
            // ignoring case. For example, a title "Serum ALB (g/L)" supplies ALB, and if two
            // titles contain "AST", the earlier one in the list wins.
            string ALB = questionnaireAnswers.FirstOrDefault(qa => qa.QuestionTitle.IndexOf("ALB", StringComparison.OrdinalIgnoreCase) >= 0)?.answerValue;
            string TBIL = questionnaireAnswers.FirstOrDefault(qa => qa.QuestionTitle.IndexOf("TBiL", StringComparison.OrdinalIgnoreCase) >= 0)?.answerValue;
            string PLT = questionnaireAnswers.FirstOrDefault(qa => qa.QuestionTitle.IndexOf("PLT", StringComparison.OrdinalIgnoreCase) >= 0)?.answerValue;
            string AST = questionnaireAnswers.FirstOrDefault(qa => qa.QuestionTitle.IndexOf("AST", StringComparison.OrdinalIgnoreCase) >= 0)?.answerValue;
            string ALT = questionnaireAnswers.FirstOrDefault(qa => qa.QuestionTitle.IndexOf("ALT", StringComparison.OrdinalIgnoreCase) >= 0)?.answerValue;
            // The answer values above are extracted before this check, but they are used only when
            // a patient is attached.
            if (worklist != null && worklist.Patient != null)
            {
                context.Info($"ProcessESCloudScore star. [ALB]-{ALB},[TBIL]-{TBIL},[PLT]-{PLT},[AST]-{AST},[ALT]-{ALT}");
                var patient = worklist.Patient;
                var patScoreSvc = context.Container.Resolve<IPatientScoreService>();
                // Demographics come from the patient stored on the mapped worklist. DM is true
                // only when DM_New equals the IsOrNotEnum member 是; any other value, including an
                // unset one, sends false.
                ScoreCaculatorReq scoreCaculatorReq = new ScoreCaculatorReq()
                {
                    ScoreTypeList = new List<ScoreIllustrateEnum>() { ScoreIllustrateEnum.APRI, ScoreIllustrateEnum.FIB4 },
                    ALB = ALB.ToDouble(),
                    ALT = ALT.ToDouble(),
                    AST = AST.ToDouble(),
                    TBIL = TBIL.ToDouble(),
                    PLT = PLT.ToDouble(),
                    DateOfBirth = patient.DateOfBirth,
                    DM = IsOrNotEnum.是.Equals(patient.DM_New) ? true : false,
                    Gender = patient.Gender,
                    PatientID = patient.ID,
                };
                // rst.Key.Key carries success; on failure rst.Key.Value is written to the channel
                // error log.
                var rst = await patScoreSvc.CreatScoreMedicalIndexValueData(scoreCaculatorReq);
                if (rst.Key.Key)
                    return true;
                else
                    context.Error(rst.Key.Value);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Wraps MapWorklist and filters its result. It returns null only when the dictionary
        /// itself is null; otherwise the list is empty or holds the single mapped worklist.
        /// </summary>
        private async Task<IEnumerable<Worklist>> ParseWorklist(int msgId,
                                                                       IDictionary<string, object> item,
                                                                       ChannelContext cxt,
                                                                       string channelName,
                                                                       UpdateType wlUpdateType,
                                                                       UpdateType patientUpdateType)
        {
            if (item != null)
            {
                List<Worklist> worklists = new List<Worklist>();
                var wl = await MapWorklist(item, cxt, channelName, wlUpdateType, patientUpdateType);
                if (wl != null)
                {
                    // A worklist is kept only if its patient has a LastName or a Code. MapWorklist
                    // may already have filled Code from another identifier so that it passes this
                    // check.
                    if (!string.IsNullOrEmpty(wl?.Patient?.LastName) || !string.IsNullOrEmpty(wl?.Patient?.Code))
                    {
                        // The job message id becomes the MessageId only when the mapping left
                        // none, so an existing worklist keeps its stored value.
                        if (string.IsNullOrEmpty(wl.MessageId))
                        {
                            wl.MessageId = msgId.ToString();
                        }
                        worklists.Add(wl);
                        cxt.Info($"Worklist mapped, {wl}");
                    }
                }
                return worklists;
            }
            return null;
        }

        /// <summary>
        /// Builds or loads a Worklist and Patient from the message. Fields are applied in a fixed
        /// order, and later steps depend on earlier ones: the record chosen at the start decides
        /// isNew, and the PATIENTID step can swap the patient object before the patient fields are
        /// written. Conversion errors are caught per field and passed to cxt.Abort.
        /// </summary>
        private async Task<Worklist> MapWorklist(IDictionary<string, object> item,
                                                       ChannelContext cxt,
                                                       string channelName,
                                                       UpdateType wlUpdateType,
                                                       UpdateType patientUpdateType)
        {
            // The setting may list several exact formats separated by '|'; for example "yyyy-MM-dd
            // HH:mm:ss|yyyyMMdd" yields two formats, and empty segments are dropped. With no
            // setting, date fields fall back to DateTime.TryParse.
            var dateFormats = _setting.DateTimeFormat;
            string[] datetimeFormat = null;
            if (!string.IsNullOrEmpty(dateFormats))
            {
                datetimeFormat = dateFormats.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToArray();
            }
            // Default objects used when no existing record is loaded below; patients start Active.
            Worklist wl = new Worklist()
            {
                Origin = nameof(FsWorklistWriter),
            };
            Patient patient = new Patient()
            {
                Origin = nameof(FsWorklistWriter),
                Active = true
            };
            // Only an existing worklist found by UID sets this to false. While it is true, fields
            // guarded by isNew (ES cloud worklist id, EMR message id, the patient uid fields, and
            // the Code fallback) may be written.
            bool isNew = true;
            object uid;
            object origin;
            object delete;
            object esCloudWorklistId;
            object emrMessageId;
            object patientid;
            object comment;
            object isarrived;
            object status;
            object timearrival;
            object timebegin;
            object timeend;
            object sendingApplication;
            object targetDevice;
            object active;
            object fname;
            object lname;
            object code;
            object esCloudPatientId;
            object birth;
            object dicomAeTitle;
            object dicomPatientUid;
            object patientUid;
            object dsPatientUid;
            object gender;
            object height;
            object weight;
            object doctor;
            object contact;
            object hospitalCardNo;
            object areaCode;
            object areaName;
            object chargestate;
            object patientDataField1;
            object patientDataField2;
            object patientLongDataField;
            object INPATIENTNO;
            object OUTPATIENTNO;
            object CHECKUPPATIENTNO;
            object BEDNO;
            object PATIENTTYPE;
            object APPLYDEPTCODE;
            object APPLYDEPTNAME;
            object APPLYDOCNO;
            object APPLYDOCNAME;
            object OPDEPTCODE;
            object OPDEPTNAME;
            object OPERATORNO;
            object OPERATORNAME;
            object EXAMTYPECODE;
            object EXAMTYPENAME;

            object dataField1;
            object dataField2;
            object longDataField;
            object indication;
            object dicomStudyInstanceID;
            object dicomAccessionNumber;
            object edcSubjectTd;
            object edcProjectId;
            object edcFollowupId;
            object institutionId;

            int genderCode;
            string genderText;

            // When worklist updates are not Replace, UID decides reuse. When they are Replace, no
            // worklist is loaded and this method sets no Uid.
            if (wlUpdateType != UpdateType.Replace)
            {
                // Because TryGetValue is called with allowNullValue false, a true result already
                // guarantees a non-null value, so the null check adds nothing.
                if (TryGetValue(KEY_UID, item, out uid) && uid != null)
                {
                    var id = uid.ToString();
                    var wlTmp = await cxt.Container.Resolve<Business.Interface.UserCase.Interface.IWorklistService>().GetById(id);
                    // Reusing the stored worklist also reuses its stored patient, and all later
                    // mappings overwrite fields on those loaded objects.
                    if (wlTmp != null)
                    {
                        isNew = false;
                        wl = wlTmp;
                        patient = wlTmp.Patient;
                    }
                    else
                    {
                        isNew = true;
                        wl.Uid = id;
                    }
                }
                else
                {
                    // With no mapped UID, every message gets a fresh GUID, so repeated messages
                    // create separate worklists.
                    wl.Uid = Guid.NewGuid().ToString();
                }
            }
            else
            {
                // Under Replace for worklists, an existing patient is still reused by DsPatientUid
                // unless patient updates are also Replace. isNew stays true on this path.
                object dspatientuid;
                if (patientUpdateType != UpdateType.Replace &&
                    TryGetValue(KEY_DSPATIENTUID, item, out dspatientuid)
                    && dspatientuid != null)
                {
                    var ps = await cxt.Container.Resolve<IPatientClientService>().Query(p => p.DsPatientUid == dspatientuid.ToString());
                    if (ps.Any())
                    {
                        patient = ps.First();
                    }
                }
            }

            // The mapped origin replaces the class-name default on both objects.
            if (TryGetValue(KEY_ORIGIN, item, out origin))
            {
                wl.Origin = origin?.ToString();
                patient.Origin = origin?.ToString();
            }

            // Convert.ToBoolean accepts bools and the text "True" or "False" in any case; other
            // text such as "1" throws and is reported through Abort.
            if (TryGetValue(KEY_DELETE, item, out delete))
            {
                try
                {
                    wl.IsDeleted = Convert.ToBoolean(delete);
                }
                catch (Exception ex)
                {
                    cxt.Abort("DELETE Map Error", ex);
                }
            }

            // The non-short-circuit & always calls TryGetValue; the id is written only for a new
            // worklist, so a stored record keeps its ES cloud worklist id.
            if (TryGetValue(KEY_ESCLOUDWORKLISTID, item, out esCloudWorklistId) & isNew)
            {
                wl.EsCloudWorklistId = esCloudWorklistId?.ToString();
            }

            // Written to the patient object held at this point; if PATIENTID later loads a stored
            // patient, that patient keeps its own EmrMessageId.
            if (TryGetValue(KEY_EMRMESSAGEID, item, out emrMessageId) & isNew)
            {
                wl.EmrMessageId = emrMessageId?.ToString();
                patient.EmrMessageId = emrMessageId?.ToString();
            }

            if (TryGetValue(KEY_COMMENT, item, out comment))
            {
                wl.Comment = comment?.ToString();
            }

            if (TryGetValue(KEY_ISARRIVED, item, out isarrived))
            {
                try
                {
                    wl.IsArrived = Convert.ToBoolean(isarrived);
                }
                catch (Exception ex)
                {
                    cxt.Abort("ISARRIVED Map Error", ex);
                }
            }

            // Numeric text is cast directly, so "2" becomes (WorklistStatus)2 even if no member
            // has that value. Otherwise the text must match a member name for Enum.TryParse. Text
            // that fits neither leaves Status unchanged without an error.
            if (TryGetValue(KEY_STATUS, item, out status))
            {
                try
                {
                    if (int.TryParse(status.ToString(), out int statusInt))
                    {
                        wl.Status = (WorklistStatus)statusInt;
                    }
                    else if (Enum.TryParse(status.ToString(), out WorklistStatus statusEnum))
                    {
                        wl.Status = statusEnum;
                    }
                }
                catch (Exception ex)
                {
                    cxt.Abort("STATUS Map Error", ex);
                }
            }
            // Unparseable times are skipped silently. Parsed values are converted with
            // ToUniversalTime, so a value with unspecified kind is read as local time. For
            // example, "2020-01-01 08:00" at UTC+8 is stored as 00:00 UTC.
            if (datetimeFormat == null)
            {
                if (TryGetValue(KEY_TIMEARRIVAL, item, out timearrival) &&
                      DateTime.TryParse(timearrival.ToString(), out DateTime ta))
                {
                    wl.TimeArrival = ta.ToUniversalTime();
                }

                if (TryGetValue(KEY_TIMEBEGIN, item, out timebegin) &&
                      DateTime.TryParse(timebegin.ToString(), out DateTime tb))
                {
                    wl.TimeBegin =  tb.ToUniversalTime();
                }

                if (TryGetValue(KEY_TIMEEND, item, out timeend) &&
                    DateTime.TryParse(timeend.ToString(), out DateTime te))
                {
                    wl.TimeEnd = te.ToUniversalTime();
                }
            }
            else
            {
                // Exact parsing uses the current thread culture and tolerates surrounding
                // whitespace; the value must match one of the configured formats.
                if (TryGetValue(KEY_TIMEARRIVAL, item, out timearrival) &&
                    DateTime.TryParseExact(timearrival.ToString(), datetimeFormat, Thread.CurrentThread.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime ta))
                {
                    wl.TimeArrival = ta.ToUniversalTime();
                }

                if (TryGetValue(KEY_TIMEBEGIN, item, out timebegin) &&
                     DateTime.TryParseExact(timebegin.ToString(), datetimeFormat, Thread.CurrentThread.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime tb))
                {
                    wl.TimeBegin = tb.ToUniversalTime();
                }
                if (TryGetValue(KEY_TIMEEND, item, out timeend) &&
                    DateTime.TryParseExact(timeend.ToString(), datetimeFormat, Thread.CurrentThread.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime te))
                {
                    wl.TimeEnd = te.ToUniversalTime();
                }
            }

            // Sets PatientId and then prefers the stored patient with that id. When one is found
            // it replaces the working patient object, so the patient fields mapped after this step
            // are written onto the stored record.
            if (TryGetValue(KEY_PATIENTID, item, out patientid))
            {
                try
                {
                    var id = Convert.ToInt32(patientid);
                    wl.PatientId = id;
                    // Looked up by the string form of the converted id. When no patient is found,
                    // the new patient only gets this ID.
                    var pt = await cxt.Container.Resolve<IPatientClientService>().GetById(id.ToString());
                    if (pt != null)
                    {
                        patient = pt;
                    }
                    else
                    {
                        patient.ID = id;
                    }
                }
                catch (Exception ex)
                {
                    cxt.Abort("PATIENTID Map Error", ex);
                }
            }

            if (TryGetValue(KEY_SENDINGAPPLICATION, item, out sendingApplication))
            {
                wl.SendingApplication = sendingApplication?.ToString();
            }

            if (TryGetValue(KEY_TARGETDEVICE, item, out targetDevice))
            {
                wl.TargetDevice = targetDevice?.ToString();
            }

            // Controls the arrival defaulting near the end of this method: an Active worklist is
            // forced to arrived.
            if (TryGetValue(KEY_ACTIVE, item, out active))
            {
                try
                {
                    wl.Active = Convert.ToBoolean(active);
                }
                catch (Exception ex)
                {
                    cxt.Abort("ACTIVE Map Error", ex);
                }
            }
            // The string fields below store the value's ToString text; each sits in its own try so
            // a failure is reported under that field's name.
            if (TryGetValue(KEY_INPATIENTNO, item, out INPATIENTNO))
            {
                try
                {
                    wl.InPatientNo = INPATIENTNO?.ToString();
                }
                catch (Exception ex)
                {
                    cxt.Abort("InPatientNo Map Error", ex);
                }
            }
            if (TryGetValue(KEY_OUTPATIENTNO, item, out OUTPATIENTNO))
            {
                try
                {
                    wl.OutPatientNo = OUTPATIENTNO?.ToString();
                }
                catch (Exception ex)
                {
                    cxt.Abort("OUTPATIENTNO Map Error", ex);
                }
            }
            if (TryGetValue(KEY_CHECKUPPATIENTNO, item, out CHECKUPPATIENTNO))
            {
                try
                {
                    wl.CheckupPatientNo = CHECKUPPATIENTNO?.ToString();
                    patient.CheckupPatientNo = CHECKUPPATIENTNO?.ToString();
                }
                catch (Exception ex)
                {
                    cxt.Abort("CHECKUPPATIENTNO Map Error", ex);
                }
            }
            if (TryGetValue(KEY_BEDNO, item, out BEDNO))
            {
                try
                {
                    wl.BedNo = BEDNO?.ToString();
                }
                catch (Exception ex)
                {
                    cxt.Abort("BEDNO Map Error", ex);
                }
            }
            // Convert.ToInt32 accepts numeric values and integer text such as "3"; other text
            // throws and is reported through Abort.
            if (TryGetValue(KEY_PATIENTTYPE, item, out PATIENTTYPE))
            {
                try
                {
                    wl.PatientType = Convert.ToInt32(PATIENTTYPE);
                }
                catch (Exception ex)
                {
                    cxt.Abort("PATIENTTYPE Map Error", ex);
                }
            }
            if (TryGetValue(KEY_APPLYDEPTCODE, item, out APPLYDEPTCODE))
            {
                try
                {
                    wl.ApplyDeptCode = APPLYDEPTCODE?.ToString();
                }
                catch (Exception ex)
                {
                    cxt.Abort("APPLYDEPTCODE Map Error", ex);
                }
            }
            if (TryGetValue(KEY_APPLYDEPTNAME, item, out APPLYDEPTNAME))
            {
                try
                {
                    wl.ApplyDeptName = APPLYDEPTNAME?.ToString();
                }
                catch (Exception ex)
                {
                    cxt.Abort("APPLYDEPTNAME Map Error", ex);
                }
            }
            if (TryGetValue(KEY_APPLYDOCNO, item, out APPLYDOCNO))
            {
                try
                {
                    wl.ApplyDocNo = APPLYDOCNO?.ToString();
                }
                catch (Exception ex)
                {
                    cxt.Abort("APPLYDOCNO Map Error", ex);
                }
            }
            if (TryGetValue(KEY_APPLYDOCNAME, item, out APPLYDOCNAME))
            {
                try
                {
                    wl.ApplyDocName = APPLYDOCNAME?.ToString();
                }
                catch (Exception ex)
                {
                    cxt.Abort("APPLYDOCNAME Map Error", ex);
                }
            }
            if (TryGetValue(KEY_OPDEPTCODE, item, out OPDEPTCODE))
            {
                try
                {
                    wl.OpDeptCode = OPDEPTCODE?.ToString();
                }
                catch (Exception ex)
                {
                    cxt.Abort("OPDEPTCODE Map Error", ex);
                }
            }
            if (TryGetValue(KEY_OPDEPTNAME, item, out OPDEPTNAME))
            {
                try
                {
                    wl.OpDeptName = OPDEPTNAME?.ToString();
                }
                catch (Exception ex)
                {
                    cxt.Abort("OPDEPTNAME Map Error", ex);
                }
            }
            if (TryGetValue(KEY_OPERATORNO, item, out OPERATORNO))
            {
                try
                {
                    wl.OperatorNo = OPERATORNO?.ToString();
                }
                catch (Exception ex)
                {
                    cxt.Abort("OPERATORNO Map Error", ex);
                }
            }
            if (TryGetValue(KEY_OPERATORNAME, item, out OPERATORNAME))
            {
                try
                {
                    wl.OperatorName = OPERATORNAME?.ToString();
                }
                catch (Exception ex)
                {
                    cxt.Abort("OPERATORNAME Map Error", ex);
                }
            }
            if (TryGetValue(KEY_EXAMTYPECODE, item, out EXAMTYPECODE))
            {
                try
                {
                    wl.ExamTypeCode = EXAMTYPECODE?.ToString();
                }
                catch (Exception ex)
                {
                    cxt.Abort("EXAMTYPECODE Map Error", ex);
                }
            }
            if (TryGetValue(KEY_EXAMTYPENAME, item, out EXAMTYPENAME))
            {
                try
                {
                    wl.ExamTypeName = EXAMTYPENAME?.ToString();
                }
                catch (Exception ex)
                {
                    cxt.Abort("EXAMTYPENAME Map Error", ex);
                }
            }
            if (TryGetValue(KEY_DATAFIELD1, item, out dataField1))
            {
                try
                {
                    wl.DataField1 = dataField1?.ToString();
                }
                catch (Exception ex)
                {
                    cxt.Abort("DATAFIELD1 Map Error", ex);
                }
            }
            if (TryGetValue(KEY_DATAFIELD2, item, out dataField2))
            {
                try
                {
                    wl.DataField2 = dataField2?.ToString();
                }
                catch (Exception ex)
                {
                    cxt.Abort("DATAFIELD2 Map Error", ex);
                }
            }
            if (TryGetValue(KEY_LONGDATAFIELD, item, out longDataField))
            {
                try
                {
                    wl.LongDataField = longDataField?.ToString();
                }
                catch (Exception ex)
                {
                    cxt.Abort("LONGDATAFIELD Map Error", ex);
                }
            }
            if (TryGetValue(KEY_INDICATION, item, out indication))
            {
                try
                {
                    wl.Indication = indication?.ToString();
                }
                catch (Exception ex)
                {
                    cxt.Abort("INDICATION Map Error", ex);
                }
            }
            if (TryGetValue(KEY_CHARGESTATE, item, out chargestate))
            {
                try
                {
                    wl.Chargestate = chargestate?.ToString();
                }
                catch (Exception ex)
                {
                    cxt.Abort("KEY_CHARGESTATE Map Error", ex);
                }
            }

            // Both PATIENTUID and DSPATIENTUID write DsPatientUid, so when both are mapped on a
            // new worklist the DSPATIENTUID value written next wins.
            if (TryGetValue(KEY_PATIENTUID, item, out patientUid) & isNew)
                {
                    patient.DsPatientUid = patientUid?.ToString();
                }

                // For an existing worklist the stored patient's DsPatientUid is kept.
                if (TryGetValue(KEY_DSPATIENTUID, item, out dsPatientUid) & isNew)
                {
                    patient.DsPatientUid = dsPatientUid?.ToString();
                }

                if (TryGetValue(KEY_FIRSTNAME, item, out fname))
                {
                    patient.FirstName = fname?.ToString();
                }

                if (TryGetValue(KEY_LASTNAME, item, out lname))
                {
                    patient.LastName = lname?.ToString();
                }

                if (TryGetValue(KEY_CODE, item, out code))
                {
                    patient.Code = code?.ToString();
                }

                if (TryGetValue(KEY_ESCLOUDPATIENTID, item, out esCloudPatientId))
                {
                    patient.ESCloudID = esCloudPatientId?.ToString();
                }
                if (TryGetValue(KEY_ESPASS, item, out object espass))
                {
                    patient.ESPass = espass?.ToString();
                }
                // Unlike the worklist times, date of birth is stored as parsed without conversion
                // to UTC, and unparseable values are skipped.
                if (TryGetValue(KEY_DATEOFBIRTH, item, out birth))
                {
                    if (datetimeFormat == null)
                    {
                        if (DateTime.TryParse(birth.ToString(), out DateTime dt))
                        {
                            patient.DateOfBirth = dt;
                        }
                    }
                    else
                    {
                        // Uses the same configured format list and culture as the worklist times.
                        if (DateTime.TryParseExact(birth.ToString(), datetimeFormat, Thread.CurrentThread.CurrentCulture, DateTimeStyles.AllowWhiteSpaces,
                            out DateTime dt))
                        {
                            patient.DateOfBirth = dt;
                        }
                    }
                }

                if (TryGetValue(KEY_DICOMATTITLE, item, out dicomAeTitle))
                {
                    patient.DicomAeTitle = dicomAeTitle?.ToString();
                }

                if (TryGetValue(KEY_DICOMPATIENTUID, item, out dicomPatientUid))
                {
                    patient.DicomPatientUid = dicomPatientUid?.ToString();
                }

                if (TryGetValue(KEY_DICOMSTUDYINSTANCEID, item, out dicomStudyInstanceID))
                {
                    wl.DICOMStudyInstanceID = dicomStudyInstanceID?.ToString();
                }

                if (TryGetValue(KEY_DICOMACCESSIONNUMBER, item, out dicomAccessionNumber))
                {
                    wl.DICOMAccessionNumber = dicomAccessionNumber?.ToString();
                }

                if (TryGetValue(KEY_WORKLIST_EDCSUBJECTID, item, out edcSubjectTd))
                {
                    wl.EDCSubjectID = edcSubjectTd?.ToString();
                }

                if (TryGetValue(KEY_WORKLIST_EDCPROJECTID, item, out edcProjectId))
                {
                    wl.EDCProjectID = edcProjectId?.ToString();
                }

                if (TryGetValue(KEY_WORKLIST_EDCFOLLOWUPID, item, out edcFollowupId))
                {
                    wl.EDCFollowUpID = edcFollowupId?.ToString();
                }

                // Non-numeric text is ignored here without an error, whereas PATIENTTYPE reports a
                // failed conversion through Abort.
                if (TryGetValue(KEY_WORKLIST_INSTITUTIONID, item, out institutionId))
                {
                    if (institutionId != null && int.TryParse(institutionId.ToString(), out int num))
                    {
                        wl.InstitutionId = num;
                    }
                }
                // Gender may be a numeric code or text. A value that is neither a number nor a
                // string, or text outside the listed spellings, leaves Gender unchanged.
                if (TryGetValue(KEY_GENDER, item, out gender))
                {
                    try
                    {
                        // A number such as 1 or the text "1" is cast to Gender without checking
                        // that the enum defines it.
                        if (gender != null && int.TryParse(gender.ToString(), out genderCode))
                        {
                            patient.Gender = (Gender)Convert.ToInt32(gender);
                        }
                        else if (gender is string)
                        {
                            // Text is uppercased before matching, so "male", "Male" and "m" all
                            // map to Male, alongside the other listed spellings.
                            genderText = gender.ToString().ToUpper();
                            switch (genderText)
                            {
                                case "男":
                                case "MALE":
                                case "M":
                                    patient.Gender = Gender.Male;
                                    break;
                                case "女":
                                case "FEMALE":
                                case "F":
                                    patient.Gender = Gender.Female;
                                    break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        cxt.Abort("GENDER Map Error", ex);
                    }
                }
                if (TryGetValue(KEY_HEIGHT, item, out height))
                {
                    try
                    {
                        patient.Height = Convert.ToDouble(height);
                    }
                    catch (Exception ex)
                    {
                        cxt.Abort("HEIGHT Map Error", ex);
                    }
                }

                if (TryGetValue(KEY_WEIGHT, item, out weight))
                {
                    try
                    {
                        patient.Weight = Convert.ToDouble(weight);
                    }
                    catch (Exception ex)
                    {
                        cxt.Abort("WEIGHT Map Error", ex);
                    }
                }

                if (TryGetValue(KEY_DOCTOR, item, out doctor))
                {
                    patient.Doctor = doctor?.ToString();
                }

                if (TryGetValue(KEY_CONTACT, item, out contact))
                {
                    patient.Contact = contact?.ToString();
                }

                if (TryGetValue(KEY_HOSPITALCARDNO, item, out hospitalCardNo))
                {
                    patient.HospitalCardNo = hospitalCardNo?.ToString();
                }

                if (TryGetValue(KEY_AREACODE, item, out areaCode))
                {
                    patient.AeraCode = areaCode?.ToString();
                }

                if (TryGetValue(KEY_AREANAME, item, out areaName))
                {
                    patient.AeraName = areaName?.ToString();
                }

                if (TryGetValue(KEY_PATIENT_DATAFIELD1, item, out patientDataField1))
                {
                    patient.DataField1 = patientDataField1?.ToString();
                }

                if (TryGetValue(KEY_PATIENT_DATAFIELD2, item, out patientDataField2))
                {
                    patient.DataField2 = patientDataField2?.ToString();
                }

                if (TryGetValue(KEY_PATIENT_LONGFIELD, item, out patientLongDataField))
                {
                    patient.LongDataField = patientLongDataField?.ToString();
                }

            // From here on wl.Patient refers to the same object, so the changes to patient below
            // also show up through the worklist.
            wl.Patient = patient;

            // A new worklist with no patient id, name or code would be dropped by ParseWorklist.
            // In that case Code takes the first non-empty of DsPatientUid, DicomPatientUid,
            // ESCloudID and EmrMessageId. For example, a message with only DSPATIENTUID "P001"
            // gets Code "P001" and is kept.
            if (wl.PatientId == null && // 病人ID为空
                string.IsNullOrEmpty(patient.LastName) &&
                string.IsNullOrEmpty(patient.Code) && isNew)
            {
                if (!string.IsNullOrEmpty(patient.DsPatientUid))
                {
                    patient.Code = patient.DsPatientUid;
                }
                else if (!string.IsNullOrEmpty(patient.DicomPatientUid))
                {
                    patient.Code = patient.DicomPatientUid;
                }
                else if (!string.IsNullOrEmpty(patient.ESCloudID))
                {
                    patient.Code = patient.ESCloudID;
                }
                else if (!string.IsNullOrEmpty(patient.EmrMessageId))
                {
                    patient.Code = patient.EmrMessageId;
                }
            }

            // An Active worklist is always marked arrived, overriding a mapped ISARRIVED of false.
            // The arrival time defaults to now in UTC only when no TIMEARRIVAL was parsed.
            if (wl.Active == true)
            {
                wl.IsArrived = true;
                if (wl.TimeArrival == null)
                {
                    wl.TimeArrival = DateTime.UtcNow;
                }
            }

            // ESPass is logged as a fixed mask when present and as empty otherwise, so the value
            // itself is never written to the log.
            cxt.Info($"Worklist[{wl.Uid}][IsNew:{isNew}][DsPatientUid:{patient.DsPatientUid}][Code:{patient.Code}][ESCloudPatientId:{patient.ESCloudID}][ESPass:{(string.IsNullOrEmpty(patient.ESPass) ? string.Empty : "******")}]");
            return wl;
        }

        /// <summary>
        /// Sends a second APRI/FIB4 request built from the mapped SCORE_* fields rather than from
        /// questionnaire answers. Nothing is sent when there is no worklist or patient.
        /// </summary>
        private async Task ExecuteScoreData(IDictionary<string, object> item, IEnumerable<Worklist> worklists, ChannelContext context)
        {
            string ALB = string.Empty;
            string TBIL = string.Empty;
            string ALT = string.Empty;
            string AST = string.Empty;
            string PLT = string.Empty;
            var wlItem = new Worklist();
            if (worklists != null && worklists.Any())
            {
                // Picks the worklist with the latest TimeBegin; nulls sort last. ParseWorklist
                // yields at most one worklist, so in practice this is that single entry.
                wlItem = worklists.OrderByDescending(w => w.TimeBegin).FirstOrDefault();
                if (wlItem == null)
                {
                    return;
                }
            }
            else
            {
                return;
            }

            // Inputs that are not mapped stay as empty strings; those that are mapped get the
            // value's ToString text.
            object alt;
            if (TryGetValue(KEY_SCORE_ALT, item, out alt))
            {
                ALT = alt?.ToString();
            }

            object alb;
            if (TryGetValue(KEY_SCORE_ALB, item, out alb))
            {
                ALB = alb?.ToString();
            }

            object tbil;
            if (TryGetValue(KEY_SCORE_TBIL, item, out tbil))
            {
                TBIL = tbil?.ToString();
            }

            object ast;
            if (TryGetValue(KEY_SCORE_AST, item, out ast))
            {
                AST = ast?.ToString();
            }

            object plt;
            if (TryGetValue(KEY_SCORE_PLT, item, out plt))
            {
                PLT = plt?.ToString();
            }

            // Checked only after the inputs are read; without a patient there are no demographics
            // for the request, so it returns without logging.
            if (wlItem?.Patient == null)
            {
                return;
            }

            var patScoreSvc = context.Container.Resolve<IPatientScoreService>();
            // Same request shape as ProcessESCloudScore, with demographics taken from the selected
            // worklist's patient.
            ScoreCaculatorReq scoreCaculatorReq = new ScoreCaculatorReq()
            {
                ScoreTypeList = new List<ScoreIllustrateEnum>() { ScoreIllustrateEnum.APRI, ScoreIllustrateEnum.FIB4 },
                ALB = ALB.ToDouble(),
                ALT = ALT.ToDouble(),
                AST = AST.ToDouble(),
                TBIL = TBIL.ToDouble(),
                PLT = PLT.ToDouble(),
                DateOfBirth = wlItem.Patient.DateOfBirth,
                DM = IsOrNotEnum.是.Equals(wlItem.Patient.DM_New) ? true : false,
                Gender = wlItem.Patient.Gender,
                PatientID = wlItem.Patient.ID,
            };
            var rst = await patScoreSvc.CreatScoreMedicalIndexValueData(scoreCaculatorReq);
            // The result is only logged; Process has no way to see whether this step failed.
            if (rst.Key.Key)
            {
                context.Info("FSWorklist 插入SCORE 参数成功");
            }
            else
            {
                context.Error(rst.Key.Value);
            }
        }

        /// <summary>
        /// Resolves a logical key through the setting's field mappings. It returns false for
        /// unmapped keys, and with the default allowNullValue false it returns true only when the
        /// value is non-null. Every caller in this class uses that default.
        /// </summary>
        private bool TryGetValue(string key, IDictionary<string, object> item, out object val, bool allowNullValue = false)
        {
            // Only keys that have a mapping are read; the message itself is never searched under
            // the logical key.
            if (_setting.TryGetMapping(key, out FieldMapping mp))
            {
                switch (mp.Type)
                {
                    // A Null mapping suppresses the field: with the default flag the caller treats
                    // it as absent.
                    case FieldMappingType.Null:
                        val = null;
                        return allowNullValue;
                    // A Constant mapping supplies the same value for every message and ignores the
                    // dictionary.
                    case FieldMappingType.Constant:
                        val = mp.ConstantValue;
                        return allowNullValue || val != null;
                    // Key, and any other mapping type, reads the mapped dictionary key. Any
                    // exception from GetValue becomes a null value, which the caller sees as a
                    // missing field.
                    case FieldMappingType.Key:
                    default:
                        val = null;
                        try
                        {
                            val = item.GetValue(mp.MappedKey);
                        }
                        catch (Exception)
                        {
                            val = null;
                        }
                        return allowNullValue || val != null;
                }
            }
            // No mapping for this key means the field is treated as absent.
            val = null;
            return false;
        }

        /// <summary>
        /// Runs the same path as a normal message, with no extra setup.
        /// </summary>
        public async Task RunOnce(ChannelContext context, JobMessage message)
        {
            await Process(context, message);
        }

        /// <summary>
        /// Returns the setting object passed to the constructor, not a copy.
        /// </summary>
        public object GetSetting()
        {
            return _setting;
        }
    }
}

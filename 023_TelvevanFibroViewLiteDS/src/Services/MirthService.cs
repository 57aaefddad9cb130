/*
 * Maps posted worklists to Patient and Worklist entities stored through WorkListService, and
 * stores raw messages with their additional fields in the EmrMessage tables. It also returns
 * unsent VelmetecResult rows together with their patient, doctor, worklist and additional fields.
 * Results are joined by PatientPidPatient to DsPatientUid, by WorklistUid to the worklist Uid, and
 * by EmrMessageId to the additional fields. Sent sets IsSent so a result drops out of later
 * GetResults calls, and Report extracts Report.pdf from the zip-format exam file in the configured
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Dynamic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Dapper.Contrib.Extensions;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.DS.Dtos;
using Telvevan.FibroViewLite.DS.Entities;
using Telvevan.FibroViewLite.DS.Repository;
using LinqToDB;
using MicroOrm.Dapper.Repositories;

namespace Telvevan.FibroViewLite.DS.Services
{
  public class MirthService : BaseService
  {
    /// <summary>
    /// One data context comes from the provider in the constructor and is shared by every method
    /// that touches the database directly.
    /// </summary>
    private IDataContext db;

    public MirthService(ILogger logger, IDataContextProvider dbProvider) : base(logger, dbProvider)
    {
      db = dbProvider.GetDb();
    }

    /// <summary>
    /// The worklist service the EMR's worklists are stored through (set by MirthController).
    /// </summary>
    public WorkListService WorkListService { get; set; }

    // EMRからのworklistを登録する: stored as the desktop's worklists are, the patient matched by
    // pidPatient (DsPatientUid) and the request by visit.uid, each added when new and updated when changed.
    public MirthWorkList AddWorkList(MirthWorkList mirthWorkListDto)
    {
      var p = mirthWorkListDto.patient;
      var v = mirthWorkListDto.visit;
      // pidPatient goes into both DsPatientUid and Code; GetResults later finds the patient again
      // through DsPatientUid.
      var patient = new Patient
      {
        Active = true,
        DsPatientUid = p.pidPatient,
        Code = p.pidPatient,
        FirstName = p.givenName,
        LastName = p.lastName,
        DateOfBirth = p.born,
        Doctor = p.doctor?.name,
        EmrMessageId = mirthWorkListDto.emrMessageId,
        Origin = DataOrigin.HL7.ToString()
      };
      // Gender is matched by enum name, so a value whose name is not in Gender leaves
      // patient.Gender unset.
      if (Enum.TryParse(p.gender.ToString(), out Gender gender))
      {
        patient.Gender = gender;
      }

      // Active and IsArrived both come from visit.arrived. Status is cast through int, so the two
      // WorklistStatus enums must keep the same numbers. Times are stored as UTC, so 10:00+09:00
      // becomes 01:00.
      var worklist = new Worklist
      {
        Uid = v.uid,
        Active = v.arrived,
        Patient = patient,
        EmrMessageId = mirthWorkListDto.emrMessageId,
        SendingApplication = mirthWorkListDto.sendingApplication,
        Origin = DataOrigin.HL7.ToString(),
        Status = (Telvevan.Core.Data.WorklistStatus)(int)v.status,
        ApplyDocName = v.doctorName,
        IsArrived = v.arrived,
        Comment = v.comment,
        TimeBegin = v.timeBegin?.UtcDateTime,
        TimeEnd = v.timeEnd?.UtcDateTime,
        TimeArrival = v.timeArrival?.UtcDateTime
      };
      // The async Add is waited on synchronously, with AddOrUpdate passed for both update-type
      // arguments, so existing records are updated rather than duplicated.
      WorkListService.Add(worklist, UpdateType.AddOrUpdate, UpdateType.AddOrUpdate).GetAwaiter().GetResult();
      // The Uid is read back after Add because the stored worklist's Uid is what the caller gets.
      v.uid = worklist.Uid;
      return mirthWorkListDto;
    }

    // 未知EMRからの生HL7メッセージを受け取る処理
    public void AddRawEmrMessage(MirthMessage mirthMessageDto)
    {
      var emrMessage = db.GetTable<EmrMessage>();
      var additionalField = db.GetTable<EmrMessageAdditionalField>();

      // 既存チェック
      if (emrMessage.FirstOrDefault(x => x.EmrMessageId == mirthMessageDto.metaData.messageId) != null)
        return;

      // The row gets a fresh GUID as its own key, while the message id is kept separately for the
      // duplicate check and for linking additional fields. Updatedate uses local time.
      var message = new EmrMessage
      {
        Uid = Guid.NewGuid().ToString(),                                // Uidは固有番号
        EmrMessageId = mirthMessageDto.metaData.messageId,              // EmrMessageId(id)はMessageIdを使っていただく
        Active = true,
        Origin = DataOrigin.HL7.ToString(),
        RawMessage = mirthMessageDto.raw,
        SendingApplication = mirthMessageDto.metaData.sendingApplication ?? "unknownEmrName",
        Event = mirthMessageDto.metaData.messageEvent,
        Type = mirthMessageDto.metaData.messageType,
        Updatedate = DateTime.Now
      };
      db.Insert(message);

      // Each additional field becomes one row keyed by the message id; GetResults later gathers
      // them back into a Segment-to-Value dictionary.
      if (mirthMessageDto.metaData.additionalFields != null)
      {
        foreach (var f in mirthMessageDto.metaData.additionalFields)
        {
          var field = new EmrMessageAdditionalField
          {
            EmrMessageId = mirthMessageDto.metaData.messageId,
            Segment = f.Key,
            Value = f.Value
          };

          db.Insert(field);
        }
      }
    }

    /// <summary>
    /// Returns a List of ExpandoObject typed as object, so the serializer writes the literal key
    /// names set below.
    /// </summary>
    public object GetResults()
    {
      var dynamicObjects = new List<ExpandoObject>();    // Resultのリストを返す

      // A result counts as unsent when IsSent is false or null, because the filter is != true.
      var VelmetecResults = db.GetTable<VelmetecResult>();
      // Patient and Worklist carry their table names as DataAnnotations, which linq2db does not read
      var Patients = db.GetTable<Patient>().TableName("fsconnect_patient");
      var Doctors = db.GetTable<Doctor>();
      var Worklists = db.GetTable<Worklist>().TableName("fsconnect_worklist");
      var AdditionalFields = db.GetTable<EmrMessageAdditionalField>();

      // 未送信のResultを患者・医師・worklist・追加項目と共に返す
      foreach (var r in VelmetecResults.Where(x => x.IsSent != true).ToList())
      {
        // Each result runs its own lookups; only the columns needed for the reply are projected,
        // and the first match is used.
        var patient = Patients.Where(x => x.DsPatientUid == r.PatientPidPatient)
          .Select(x => new { x.DsPatientUid, x.FirstName, x.LastName, x.DateOfBirth, x.Gender, x.Doctor }).FirstOrDefault();
        // The doctor is found by name, using the string stored in Patient.Doctor by AddWorkList,
        // so renaming a doctor breaks the link.
        var doctor = patient == null ? null : Doctors.FirstOrDefault(x => x.Name == patient.Doctor);
        var worklist = Worklists.Where(x => x.Uid == r.WorklistUid)
          .Select(x => new { x.Uid, x.Status, x.ApplyDocName, x.IsArrived, x.Comment, x.TimeBegin, x.TimeEnd, x.TimeArrival }).FirstOrDefault();

        // The ExpandoObject is used as a dictionary so that keys can be set by string.
        IDictionary<string, object> item = new ExpandoObject();
        item["uid"] = r.Uid;
        item["emrMessageId"] = r.EmrMessageId;
        item["sendingApplication"] = r.PatientSendingApplication;
        item["examUid"] = r.ExamUID;
        item["examDate"] = r.ExamDate;
        item["examFileName"] = r.ExamFileName;
        item["elasticity"] = r.Elasticity;
        item["cap"] = r.Cap;
        item["indication"] = r.Indication;
        item["referringPhysician"] = r.ReferringPhysician;
        item["velmetec"] = r.Velmetec;
        // When no patient or worklist matches, the key is left out of the item entirely rather
        // than set to null.
        if (patient != null)
        {
          item["patient"] = new MirthPatient
          {
            pidPatient = patient.DsPatientUid,
            givenName = patient.FirstName,
            lastName = patient.LastName,
            born = patient.DateOfBirth ?? default(DateTime),
            gender = patient.Gender == Gender.Male ? PatientGender.Male : patient.Gender == Gender.Female ? PatientGender.Female : PatientGender.UNKNOWN,
            doctor = doctor == null ? null : new MirthDoctor { uid = doctor.Uid, name = doctor.Name }
          };
        }
        if (worklist != null)
        {
          // Utc only marks the stored time as UTC without shifting it, so a stored 01:00 goes out
          // as 01:00+00:00.
          item["worklist"] = new MirthVisit
          {
            uid = worklist.Uid,
            status = (Entities.WorklistStatus)(int)(worklist.Status ?? 0),
            doctorName = worklist.ApplyDocName,
            arrived = worklist.IsArrived ?? false,
            comment = worklist.Comment,
            timeBegin = Utc(worklist.TimeBegin),
            timeEnd = Utc(worklist.TimeEnd),
            timeArrival = Utc(worklist.TimeArrival)
          };
        }
        // No fields gives an empty dictionary; two rows with the same Segment for one message make
        // ToDictionary throw ArgumentException, which the controller's catch handles.
        item["additionalFields"] = AdditionalFields.Where(x => x.EmrMessageId == r.EmrMessageId).ToDictionary(x => x.Segment, x => x.Value);
        dynamicObjects.Add((ExpandoObject)item);
      }

      return dynamicObjects;
    }

    // worklistの時刻はUTCで保存されている(AddWorkList)
    static DateTimeOffset? Utc(DateTime? time) => time.HasValue ? new DateTimeOffset(DateTime.SpecifyKind(time.Value, DateTimeKind.Utc)) : (DateTimeOffset?)null;

    /// <summary>
    ///  結果送信完了時にMirthChannelから呼ばれる。
    /// </summary>
    /// <param name="uid"></param>
    public void Sent(string uid)
    {
      // An empty or unknown uid is ignored without error, and marking a result twice just sets
      // true again.
      if (!string.IsNullOrEmpty(uid))
      {
        var result = db.GetTable<VelmetecResult>().FirstOrDefault(x => x.Uid == uid);
        if (result != null)
        {
          result.IsSent = true;
          db.Update(result);
        }
      }
    }

    // Fibxファイルからレポートを取り出して返す
    public Stream Report(string uid)
    {
      // Any failed step (empty uid, no result row, no file) falls through to null, which the
      // controller turns into 204.
      if (!string.IsNullOrEmpty(uid))
      {
        var result = db.GetTable<VelmetecResult>().FirstOrDefault(x => x.Uid == uid);
        if (result != null)
        {
          // ExamFileName is taken relative to the folder from the fibxfolder setting.
          var fibxPath = Path.Combine(saveFolder, result.ExamFileName);
          if (File.Exists(fibxPath))
          {
            return ReadReportFromFibx(fibxPath);
          }
        }

      }


      return null;
    }

    /// <summary>
    /// fibxファイルからレポートを取り出します。
    /// </summary>
    /// <param name="fibxPath"></param>
    /// <returns></returns>
    private Stream ReadReportFromFibx(string fibxPath)
    {
      // The file and archive are disposed when the method returns, so the PDF is copied into a
      // MemoryStream that the caller owns. The position is reset to 0 so reading starts at the
      // beginning. An archive with no Report.pdf entry makes GetEntry return null, and the call to
      // Open then throws.
      using (FileStream fileStream = new FileStream(fibxPath, FileMode.Open, FileAccess.Read))
      {
        using (ZipArchive archive = new ZipArchive(fileStream))
        {
          using (Stream stream = archive.GetEntry("Report.pdf").Open())
          {
            MemoryStream memory = new MemoryStream();
            stream.CopyTo(memory);
            memory.Position = 0;
            return memory;
          }
        }
      }
    }

    /// <summary>
    /// Read once, when the type is first used; a changed setting is not seen until the application
    /// restarts.
    /// </summary>
    static string saveFolder = ConfigurationManager.AppSettings["fibxfolder"];



  }

}

/*
 * Imports an exam into storage during the import stage. It first fills patient fields from a JSON
 * file stored beside the imported file, then looks up the exam by its UID. If the stored exam is
 * soft-deleted, it is restored and becomes the context exam; if none is stored, the exam is
 * created and the returned record replaces it; if a live record exists, the context exam is left
 * as is. Any failure is added to context.Errors instead of being thrown.
 */
using Autofac;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Service
{
    public class ExamPersistHandler : ZipExamHandler
    {
        private ILifetimeScope _scope;
        private IExamService _examSvc;

        public ExamPersistHandler(ILifetimeScope scope)
        {
            this._scope = scope;
            // The service is resolved once here, so the scope must already register IExamService.
            _examSvc = _scope.Resolve<IExamService>();
        }

        public override int ExecuteOrder
        {
            get
            {
                return 1;
            }
        }
        public override HandlerType Type
        {
            get
            {
                return HandlerType.Import;
            }
        }
        public override async Task Handle(LoadContext context)
        {
            try
            {
                if (context.Exam != null)
                {
                    // This runs before the lookup, so the JSON patient fields reach the database
                    // only when the exam is created.
                    LoadAdditionFileIfExist(context.FileName, context.Exam);
                    var d = await _examSvc.GetById(context.Exam.ExamUID);
                    var dbExam = d;
                    if (dbExam != null)
                    {
                        if (dbExam.IsDeleted == true) //被逻辑删除掉的，恢复回来 
                        {
                            dbExam.IsDeleted = null;
                            // Update gets the current session ID, while Create gets a null string.
                            var tuple = Tuple.Create(dbExam, UserInfo.SessionID);
                            await _examSvc.Update(tuple);
                            context.Exam = dbExam;
                        }
                    }
                    else
                    {
                        context.Exam = await _examSvc.Create(Tuple.Create(context.Exam, default(string)));
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Handle always completes normally; callers must check Errors.
                context.Errors.Add(ex);
            }

        }

        private void LoadAdditionFileIfExist(string file, Exam exam)
        {
            string dir = Path.GetDirectoryName(file);
            // For example, "C:\in\a.zip" gives the JSON path "C:\in\a.json".
            string fileName = Path.Combine(dir, Path.GetFileNameWithoutExtension(file));
            var patientFile = fileName + ".json";
            if (!File.Exists(patientFile))
            {
                return;
            }

            try
            {
                // Bad or null JSON is caught below and leaves the exam unchanged.
                var patient = Newtonsoft.Json.JsonConvert.DeserializeObject<Exam>(File.ReadAllText(patientFile, Encoding.UTF8));
                exam.Code = patient.Code;
                exam.ESUID = patient.ESUID;
                exam.FirstName = patient.FirstName;
                exam.LastName = patient.LastName;
                exam.Gender = patient.Gender;
                exam.DateOfBirthValue = patient.DateOfBirthValue;
            }
            catch (Exception)
            {
            }
        }
    }
}

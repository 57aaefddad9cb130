/*
 * After an exam loads, links the exam to the patient whose code matches the exam's code, creating
 * that patient from the exam's own fields when none exists. Meta ties the plugin to the
 * AfterLoadExam event and the EditPatient permission, and Get returns it to the host. OnExecute
 * reads two configuration flags, resolves the exam, patient and user services from the context
 * container, binds the exam if it has no patient yet, and hands the exam to the callback.
 */
using Telvevan.Core;
using Telvevan.Core.Acl;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Plugin;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BindExamPatientPlugin
{
    public class BindExamPatient : IPlugin, IPluginMetaDataProvider
    {

        public static PluginMetaData Meta
        {
            get
            {
                // A new metadata object is built on every read.
                return new PluginMetaData
                {
                    ID = "BindExamPatient",
                    Description = "Bind Patient with Exam",
                    Enabled = true,
                    EventType = PluginEventType.AfterLoadExam,
                    Acl = AclEnum.EditPatient
                };
            }
        }

        public PluginMetaData Get()
        {
            return Meta;
        }

        public async Task OnExecute(PluginContext context, Action<object> callback)
        {
            var container = context.Container;

            if (context?.Exam == null)
            {
                return;
            }

            bool bPluginEnabled = context.Configuration.GetValue<bool>("Plugin.BindExamPatient.Enabled");
            bool bAutoPublishEnabled = context.Configuration.GetValue<bool>("Plugin.AutoPublish");
            context.Log.Debug($"BindExamPatient plugin is configurated as Enabled={bPluginEnabled}, AutoPublish plugin is configurated as Enable={bAutoPublishEnabled}");

            // Work happens only when this plugin is enabled and AutoPublish is disabled; every
            // other combination falls to the else branch.
            if (bPluginEnabled && !bAutoPublishEnabled)
            {  
                context.Log.Info("Start execute BindExamPatient");

                if (string.IsNullOrEmpty(context.Exam?.Code))
                {
                    context.Log.Info($"Code is empty [ID:{context.Exam.ExamUID}]");
                    return;
                }
                var  exam = context.Exam;

                var _examService = container.Resolve<IExamService>();
                var _patientService = container.Resolve<IPatientService>();
                var _userManager = container.Resolve<IUserManager>();


                // If several patients share the code, the first returned is used.
                var patient = (await _patientService.Query(p => p.Code == exam.Code, false)).FirstOrDefault();
                if (patient == null)
                {
                    patient = new Patient()
                    {
                        Code = exam.Code,
                        Contact = exam.ContactNumber,
                        DateOfBirth = exam?.DateOfBirth == null ? (DateTime?) null : exam.DateOfBirth.GetValueOrDefault(),
                        FirstName = exam.FirstName,
                        LastName = exam.LastName,
                        Gender = exam.Gender,
                        Height = exam.Height == null ? (double?) null  : exam.Height,
                        Weight = NormalizeWeight(exam.Weight)
                    };
                    // The patient returned by Create replaces the local one, so its ID is
                    // available for the assignment below.
                    patient = await _patientService.Create(patient);
                }

                // An exam that already has a PatientId keeps it, even when it differs from the
                // matched patient.
                if (string.IsNullOrEmpty(exam.PatientId))
                {
                    exam.PatientId = patient.ID.ToString();
                    // The current user is null when the user manager did not resolve.
                    await _examService.AssignToPatient(exam.ExamUID, patient.ID, Tuple.Create(_userManager?.CurrentUser, UserInfo.SessionID));
                }

                // The callback receives the exam after any PatientId update.
                callback?.Invoke(exam);
            }
            else
            {
                context.Log.Info($"BindExamPatient plugin is configurated as Disabled, skip BindExamPatient.");
            }
           
        }     

        private double? NormalizeWeight(double? weight)
        {
            // Values above 1000 are divided by 1000 and rounded to one decimal, e.g. 72500 gives
            // 72.5; a null weight fails the comparison and stays null.
            return weight > 1000 ? Math.Round(weight.Value / 1000.0, 1) : weight;
        }
    }
}

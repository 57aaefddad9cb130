/*
 * Links exam import to a patient through a plugin. It runs only when the config key
 * Plugin.ESCloud.Enabled is true and the loaded exam has a non-empty Code. That code is passed as
 * ESCloudID to the first Customer-type plugin event. The handler then reacts to what the plugin
 * reports back. A string result is recorded as an error. A Patient result assigns the exam to that
 * patient through the exam service and copies the patient ID onto the exam. Every exception is
 * added to context.Errors and none propagates.
 */
using Autofac;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Plugin;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Service
{
    public class AutoAssignPatientHandler : ZipExamHandler
    {
        private ILifetimeScope _scope;
        private IExamService _examSvc;
        private IPluginManager _pluginManager;
        private IPatientClientService _patientService;
        public AutoAssignPatientHandler(ILifetimeScope scope) 
        {
            _scope = scope;
            _examSvc = _scope.Resolve<IExamService>();
            _patientService = _scope.Resolve<IPatientClientService>();
            _pluginManager = _scope.Resolve<IPluginManager>();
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
                // All three checks must pass. A disabled flag, a missing exam or an empty Code
                // skips the plugin call entirely.
                if (context.Config.GetValue<bool>("Plugin.ESCloud.Enabled") && context.Exam != null && !string.IsNullOrEmpty(context.Exam.Code))
                {
                    string code = context.Exam.Code;
                    dynamic eventArg = new System.Dynamic.ExpandoObject();
                    eventArg.ESCloudID = code;
                    await _pluginManager.ExecuteFirstEventType(PluginEventType.Customer, context.Exam, (r) =>
                    {
                        try
                        {
                            switch (r)
                            {
                                case string s:
                                    context.Errors.Add(new Exception(s));
                                    break;
                                case Patient p:
                                    // The callback is a synchronous lambda, so the assignment is
                                    // awaited by blocking. If Assign throws, the next line is
                                    // skipped, and PatientId is set only after a successful
                                    // assignment.
                                    Assign(context.Exam, p).GetAwaiter().GetResult();
                                    context.Exam.PatientId = p.ID.ToString();
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            context.Errors.Add(ex);
                        }

                    }, eventArg as IDictionary<string, object>);
                }
            }
            catch (Exception e)
            {
                context.Errors.Add(e);
            }

        }

        private async Task Assign(Exam exam, Patient patient)
        {
           // The exam is identified by its ExamUID. The caller is passed as a new UserInfo paired
           // with the static UserInfo.SessionID.
           await _examSvc.AssignToPatient(exam.ExamUID, patient.ID, Tuple.Create<UserInfo, string>(new UserInfo(), UserInfo.SessionID));
        }
    }
}

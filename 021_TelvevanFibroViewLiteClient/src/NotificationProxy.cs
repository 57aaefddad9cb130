/*
 * Converts named notifications from the service manager into typed .NET events raised with this
 * proxy as sender. The container constructor resolves the manager and logger, then registers one
 * callback per topic. Each callback parses the payload's string form with Json.NET and raises the
 * matching event. Only instances built from a container receive notifications, because that is the
 * only place where subscriptions are registered. PPE payloads carry embedded type names, which a
 * nested binder limits to one assembly.
 */
using System;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Reflection;

namespace Telvevan.FibroViewLite.Client
{
    public class NotificationProxy : INotificationService
    {
        private ILogger _log;
        
        private IServiceManager _serviceManager;        


        public bool IsStarted { get; internal set; }


        public NotificationProxy(String url)
        {

        }

        
        public NotificationProxy(IServiceContainer container)
        {
            // Both services are resolved before subscribing, because the callbacks log through
            // _log and registration goes through _serviceManager.
            _serviceManager = container.Resolve<IServiceManager>();
            _log = container.Resolve<ILogger>();
            SubscribeNotifications();
        }
        
        public event EventHandler<ExamEventArgs> OnExamChanged;

        public event EventHandler<WorklistEventArgs> OnWorklistChanged;

        public event EventHandler<ServerEventArgs> OnServerEventArrived;

        public event EventHandler<MessageEventArgs> OnMessageArrived;

        public event EventHandler<PPEEventArgs> OnPPEArrived;

        public event EventHandler<PatientEventArgs> OnPatientChanged;


        /// <summary>
        /// Each topic string is paired with one payload type and one event.
        /// </summary>
        private void SubscribeNotifications()
        {
            _log.Info("start to Subscribe notifications: ExamChanged, WorklistChanged.");
            _serviceManager.Subscribe("ExamChanged", data =>
            {
                // A payload that deserializes to null, such as the JSON literal null, is logged
                // nowhere and raises no event.
                var lastExamChange = JsonConvert.DeserializeObject<ExamChange>(data.ToString());

                if (lastExamChange != null)
                {
                    _log.Debug(String.Format("New Exam Received [{0}]", lastExamChange?.Exam?.ExamUID));
                    OnExamChanged?.Invoke(this, new ExamEventArgs(lastExamChange));
                }
            });

            _serviceManager.Subscribe("WorklistChanged", data =>
            {
                var lastWorklistChange = JsonConvert.DeserializeObject<WorklistChange>(data.ToString());

                if (lastWorklistChange != null)
                {
                    _log.Debug(String.Format("Worklist event [{0}]", lastWorklistChange.UID));
                    OnWorklistChanged?.Invoke(this, new WorklistEventArgs(lastWorklistChange));
                }
            });

            _serviceManager.Subscribe("SendMessage", data =>
            {
                _log.Debug(String.Format("SendMessage [{0}]", data.ToString()));

                var lastMessage = JsonConvert.DeserializeObject<SendMessages>(data.ToString());

                OnMessageArrived?.Invoke(this, new MessageEventArgs(lastMessage));
            });

            _serviceManager.Subscribe("ServerEvent", data =>
            {
                // The payload is parsed as a ServerEventType value, and that value is logged.
                var lastMessage = JsonConvert.DeserializeObject<ServerEventType>(data.ToString());

                _log.Debug(String.Format("ServerEvent [{0}] Arrived", lastMessage));

                OnServerEventArrived?.Invoke(this, new ServerEventArgs(lastMessage));
            });

            _serviceManager.Subscribe("PPEChanged", data =>
            {
                // TypeNameHandling.Auto reads a $type entry wherever the declared type differs
                // from the actual one. Every such entry passes through PPETypeBinder, and
                // RealtimePPEKeyConverter is also registered for this call.
                var ppeChanged = JsonConvert.DeserializeObject<PPEChanged>((string)data.ToString(), new JsonSerializerSettings()
                {
                    TypeNameHandling = TypeNameHandling.Auto,
                    SerializationBinder = new PPETypeBinder(),
                    Converters = { new RealtimePPEKeyConverter() }
                });
                OnPPEArrived?.Invoke(this, new PPEEventArgs(ppeChanged));
            });

            _serviceManager.Subscribe("PatientChanged", data =>
            {
                var lastArrivedPatient = JsonConvert.DeserializeObject<PatientChange>(data.ToString());

                OnPatientChanged?.Invoke(this, new PatientEventArgs(lastArrivedPatient));
            });

        }

        /// <summary>
        /// Restricts the types named in PPE payloads to those from the assembly that defines
        /// PPEChanged, and otherwise defers to Json.NET's default binding.
        /// </summary>
        private class PPETypeBinder : ISerializationBinder
        {
            private readonly DefaultSerializationBinder _inner = new DefaultSerializationBinder();

            public Type BindToType(string assemblyName, string typeName)
            {
                // The comparison uses only the simple name, so a different version or public key
                // token of the same assembly still matches.
                var allowed = typeof(PPEChanged).Assembly.GetName().Name;
                if (assemblyName == null || new AssemblyName(assemblyName).Name != allowed)
                    throw new JsonSerializationException(String.Format("Type '{0}' is not allowed.", typeName));
                // Only the type name is bound here, after the assembly check has passed.
                return _inner.BindToType(assemblyName, typeName);
            }

            public void BindToName(Type serializedType, out string assemblyName, out string typeName)
            {
                // Writing type names is not restricted and uses the default binder's names
                // unchanged.
                _inner.BindToName(serializedType, out assemblyName, out typeName);
            }
        }

        public async Task Start()
        {
           
        }

        public async Task Stop()
        {    


        }

        public void NotifyWorklistChanged(WorklistChange change)
        {
            throw new NotImplementedException();
        }

        public Task Notify(ExamChange examChange)
        {
            throw new NotImplementedException();
        }

        public void NotifyServerEvent(ServerEventType type)
        {
            throw new NotImplementedException();
        }

        public void NotifyPatientChanged(PatientChange change)
        {
            throw new NotImplementedException();
        }
    }
}

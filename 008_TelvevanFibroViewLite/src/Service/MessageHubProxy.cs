/*
 * Pushes server-side changes to SignalR clients of the hub named "MessageHub" through a hub
 * context taken from a connection manager. SetConnectionManager must succeed before any send
 * method is called, because each one uses the context it sets. Changes scoped to an institution go
 * to the group named by its institution id and are dropped when that id is empty. The other
 * notifications go to every client.
 */
using Telvevan.Core.Data;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Infrastructure;
using System;

namespace Telvevan.FibroViewLite.Service
{

    public class MessageHubProxy : IMessageHubProxy
    {
        private IHubContext _hubContext;
        private IConnectionManager _connectionManager;

        public event EventHandler Connected;

        public bool IsConnected { get; private set; }

        public MessageHubProxy()
        {

           

        }
        public void SendExam(ExamChange exam)
        {

            // When InstitutionId is null, the nested exam's id is copied onto the change, so the
            // group and the payload use the same id. An empty string is not null and is kept, so
            // such a change is then dropped.
            exam.InstitutionId  = exam?.InstitutionId ?? exam.Exam?.InstitutionId;
            if (!string.IsNullOrEmpty(exam.InstitutionId))
            {
                _hubContext.Clients.Group(exam.InstitutionId).ExamChanged(exam);
            }

        }




        public void UpdatePatient(Patient patient, params string[] devices)
        {
            // Passing no device names broadcasts to every client; otherwise each name is used as a
            // group name.
            if (devices == null || devices.Length == 0)
            {
                _hubContext.Clients.All.UpdatePatient(patient);
            }
            else
            {
                _hubContext.Clients.Groups(devices).UpdatePatient(patient);
            }

        }

        public void ServerError(string message)
        {

            _hubContext.Clients.All.ServerError(message);

        }

        public void SetConnectionManager(object c)
        {
            // An object that does not implement IConnectionManager changes nothing: IsConnected
            // stays false and Connected is not raised.
            _connectionManager = c as IConnectionManager;
            if (_connectionManager != null)
            {
                _hubContext = _connectionManager.GetHubContext("MessageHub");
                IsConnected = true;
                Connected?.Invoke(this, new EventArgs());
            }
        }

        public void WorklistChanged(WorklistChange change)
        {
            if (!string.IsNullOrEmpty(change.InstitutionId))
            {
                _hubContext.Clients.Group(change.InstitutionId).WorklistChanged(change);
            }
        }

        public void ServerEvent(ServerEventType type)
        {
            _hubContext.Clients.All.ServerEvent(type);
        }

        public void SendMessage(SendMessages msg)
        {
            _hubContext.Clients.All.SendMessage(msg);
        }

        public void PPEChanged(PPEChanged changed)
        {
            _hubContext.Clients.All.PPEChanged(changed);
        }

        public void PatientChanged(PatientChange patientChange)
        {
            if (!string.IsNullOrEmpty(patientChange.InstitutionId))
            {
                _hubContext.Clients.Group(patientChange.InstitutionId).PatientChanged(patientChange);
            }
        }
    }
}

/*
 * Declares the outgoing side of a hub connection: calls that push exam, worklist, patient, PPE,
 * message, server-event and error notices, plus a connection flag and a Connected event.
 */
using Telvevan.Core.Data.LHMModel;
using Telvevan.Core.Data.Model;
using System;

namespace Telvevan.Core.Data
{
    public interface IMessageHubProxy
    {
        void SendExam(ExamChange exam);

        void ServerError(string message);

        void ServerEvent(ServerEventType type);

        void SetConnectionManager(object i);

        void WorklistChanged(WorklistChange change);

        bool IsConnected { get; }

        event EventHandler Connected;

        void SendMessage(SendMessages sendMessage);

        void PPEChanged(PPEChanged changed);

        void PatientChanged(PatientChange patientChange);
    }
}

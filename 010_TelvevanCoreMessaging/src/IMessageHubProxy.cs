/*
 * Declares a proxy that sends exam and worklist changes and server errors, and exposes its
 * connection state.
 */
using System;

namespace Telvevan.Core.Messaging
{
	public interface IMessageHubProxy
	{
		void SendExam(ExamChange exam);
		void ServerError(string message);
		bool IsConnected { get; }
		event EventHandler Connected;
		void SetConnectionManager(object i);

		void WorklistChanged(WorklistChange change);
	}
}

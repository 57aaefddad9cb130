using System;

namespace Telvevan.Core.Presentation
{
    /// <summary>
    /// Short pop-up messages (desktop alerts) and the exception dialog.
    /// </summary>
    public interface IMessageService
    {
        void ShowExceptionMessage(Exception exception);

        void ShowMessage(string message, int duration = 2000, int height = 80);

        void ShowMessage(string message, Action action, int duration = 2000, int height = 80);

        void ShowMessage(string message, Action<object> action, int duration = 2000, int height = 80, object state = null);

        void ShowSendMessage(string FromName, string ToName, string msgType, string title, string content, Action action = null, int duration = 2000, int height = 80);
    }
}

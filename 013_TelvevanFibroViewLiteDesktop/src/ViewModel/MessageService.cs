/*
 * Shows notifications to the user: exceptions go to a modal error box, and other messages go to
 * desktop alerts through one Telerik alert manager created in the constructor. The ShowMessage
 * overloads and ShowSendMessage each build a RadDesktopAlert, attach an optional click command and
 * hand the alert to that manager.
 */
using Telvevan.Core.Presentation;
using System;
using System.Windows;
using Telerik.Windows.Controls;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class MessageService : IMessageService
    {
        private RadDesktopAlertManager _manager;
        public MessageService()
        {
            _manager = new RadDesktopAlertManager(AlertScreenPosition.TopLeft, new Point(-10, -40), 5);
        }



        /// <summary>
        /// Shows the full ToString output, including the stack trace and inner exceptions, not just
        /// the message.
        /// </summary>
        public void ShowExceptionMessage(Exception exception)
        {
            CustomMessageBox.Show(exception.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void ShowMessage(string message, int duration = 2000, int height = 80)
        {
            // The cast selects the Action<object> overload; a bare null would be ambiguous between
            // the two overloads with optional actions.
            this.ShowMessage(message, (Action<object>)null, duration, height, null);
        }


        public void ShowMessage(string message, Action action = null, int duration = 2000, int height = 80)
        {
            var alert = new RadDesktopAlert
            {
                Content = message,
                ShowDuration = duration,
                Height = height,
            };
            // Without an action the alert gets no command, so clicking it runs nothing.
            if (action != null)
            {
                alert.Command = new RelayCommand(action);
            }
            _manager.ShowAlert(alert, true);
        }

        /// <summary>
        /// 自定义扩展方法，文本消息作参数
        /// </summary>
        public void ShowMessage(string message, Action<object> action = null, int duration = 2000, int height = 80, object state = null)
        {
            // state becomes the CommandParameter, so the action receives it when the alert is
            // clicked.
            var alert = new RadDesktopAlert
            {
                Content = message,
                ShowDuration = duration,
                Height = height,
                CommandParameter = state

            };
            if (action != null)
            {//执行带参数的方法
                alert.Command = new RelayCommand<object>(action);
            }
            _manager.ShowAlert(alert, true);
        }


        /// <summary>
        /// 自定义扩展方法  2019.7.16 增加发送消息通知提醒扩展
        /// </summary>
        public void ShowSendMessage(string FromName, string ToName, string msgType, string title, string content, Action action = null, int duration = 2000, int height = 80)
        {
            // The header joins sender, recipient, message type and title into one line, with the
            // content as the alert body.
            var alert = new RadDesktopAlert
            {
                Content = content,
                Header=" FromName："+ FromName+ "  ToName："+ ToName + " Type：" + msgType+ " Title;" + title
            };
            if (action != null)
            {
                alert.Command = new RelayCommand(action);
            }
            _manager.ShowAlert(alert, true);
        }
    }
}

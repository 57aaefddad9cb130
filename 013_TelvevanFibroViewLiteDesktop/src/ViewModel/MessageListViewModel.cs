/*
 * Shows a list of sent messages and keeps one of them as the current Messages. When the view
 * raises Loaded, it queries ISendMessageService, replaces the list and selects the first entry.
 * SelectedCommand then lets the view change the current message.
 */
using Telvevan.Core.Presentation;
using Telvevan.Core.Data;
using Telvevan.Core;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Telvevan.FibroViewLite.SendMessage.Interfaces;
using System.Windows;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class MessageListViewModel : ViewModelBase
    {
        private ISendMessageService sendMessageService;
        private IView _thisView;
        private ObservableCollection<SendMessages> sendMessages;
        private SendMessages _messages;

        public MessageListViewModel(IServiceContainer container) : base(container)
        {
            SelectedCommand = new RelayCommand<SendMessages>((SendMessages s) =>
            {
                Selected(s);
            }, false);
            SendMessages = new ObservableCollection<SendMessages>();
            sendMessageService = container.Resolve<ISendMessageService>();
        }
        private void Selected(SendMessages s)
        {
            // A null selection is ignored, so the message shown before stays current.
            if (s == null)
            {
                return;
            }
            Messages = s;
        }
        public override void Init(IView view)
        {
            base.Init(view);
            this._thisView = view;
            // The data loads each time the view raises Loaded, not when the object is built.
            this._thisView.Loaded += _thisView_Loaded;
        }
        /// <summary>
        /// IsBusy stays true during the query and is always reset in finally. Errors are only
        /// logged. A null result leaves the earlier list and selection as they were.
        /// </summary>
        private async void _thisView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                IsBusy = true;
                var messages = await sendMessageService.Query();
                if (messages != null)
                {
                    SendMessages = new ObservableCollection<SendMessages>(messages);
                    // Selects the first message by default, or null when the query returned an
                    // empty list.
                    Messages = SendMessages.FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
        public ObservableCollection<SendMessages> SendMessages { get => sendMessages; set { sendMessages = value; RaisePropertyChanged(nameof(SendMessages)); } }

        public SendMessages Messages { get => _messages; set { _messages = value; RaisePropertyChanged(nameof(Messages)); } }

        public RelayCommand<SendMessages> SelectedCommand { get; set; }

    }
}

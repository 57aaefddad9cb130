/*
 * Backs a popup that shows a channel message as raw text and as parsed JSON, along with its error
 * and success state. The payload decides what is shown. A ChannelMessage is displayed directly,
 * while an int is treated as an id, fetched from the connectivity service and shown read-only. Ok
 * returns a new ChannelMessage with the edited raw text and the original content type and closes
 * with true. Cancel clears the payload and closes.
 */
using System;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Newtonsoft.Json;

namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    public class MessageEditViewModel : PopupViewModel
    {
        private ChannelMessage _message;
        private string _rawMessage;
        private object _structMessage;
        private bool _isSuccess;
        private string _error;
        private IConnectivityService _connectivityService;
        private bool _isReadOnly;

        public MessageEditViewModel(IServiceContainer container) : base(container)
        {
            OkCommand = new RelayCommand(Ok);
            CancelCommand = new RelayCommand(Cancel);

            _connectivityService = container.Resolve<IConnectivityService>();
        }

        public bool IsReadOnly
        {
            get => _isReadOnly;
            set
            {
                _isReadOnly = value;
                OnPropertyChanged(nameof(IsReadOnly));
            }
        }

        public string RawMessage
        {
            get
            {
                return _rawMessage;
            }
            set
            {
                _rawMessage = value;
                OnPropertyChanged(nameof(RawMessage));
            }
        }

        public object StructMessage
        {
            get
            {
                return _structMessage;
            }
            set
            {
                _structMessage = value;
                OnPropertyChanged(nameof(StructMessage));
            }
        }

        public bool IsSuccess
        {
            get
            {
                return _isSuccess;
            }
            set
            {
                _isSuccess = value;
                OnPropertyChanged(nameof(IsSuccess));
            }
        }

        public string Error
        {
            get
            {
                return _error;
            }
            set
            {
                _error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        public RelayCommand OkCommand { get; set; }

        public RelayCommand CancelCommand { get; set; }

        /// <summary>
        /// async void: errors from the lookup or from JSON parsing are shown in Error.
        /// </summary>
        protected override async void OnSetpayload(object payload)
        {
            try
            {
                if (payload != null && payload is ChannelMessage)
                {
                    _message = payload as ChannelMessage;
                    RawMessage = _message.RawMessage;
                    // A null StructMessage is passed to the JSON parser as an empty string; a
                    // parse failure falls into the catch below.
                    StructMessage = JsonConvert.DeserializeObject<object>(_message.StructMessage ?? string.Empty);
                    Error = _message.Error;
                    // A missing success flag counts as success.
                    IsSuccess = _message.IsSuccess ?? true;
                }
                else if (payload != null)
                {
                    // Payloads that are neither a ChannelMessage nor an int leave every field
                    // unchanged.
                    if (payload is int id)
                    {
                        // Set before the await, so the view is read-only while the lookup runs.
                        IsReadOnly = true;
                        _message = await _connectivityService.GetMessageById(id);
                        RawMessage = _message.RawMessage;
                        StructMessage = JsonConvert.DeserializeObject<object>(_message.StructMessage ?? string.Empty);
                        Error = _message.Error;
                        IsSuccess = _message.IsSuccess ?? true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Overwrites any Error and IsSuccess values set before the failure, so the failure
                // always wins.
                Error = ex.Message;
                IsSuccess = false;
            }
        }

        private void Ok()
        {
            if (base.ViewContainer != null)
            {
                // Only RawMessage and ContentType are carried back. ContentType comes from
                // _message, which a payload must have set first.
                base.ViewContainer.Payload = new ChannelMessage()
                {
                    RawMessage = this.RawMessage,
                    ContentType = this._message.ContentType
                };
                base.ViewContainer.Close(true);
            }
        }

        private void Cancel()
        {
            if (base.ViewContainer != null)
            {
                // Clearing the payload before closing leaves the caller nothing to apply.
                base.ViewContainer.Payload = null;
                base.ViewContainer.Close();
            }
        }
    }
}

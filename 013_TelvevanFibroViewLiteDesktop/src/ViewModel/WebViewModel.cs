/*
 * Backs a web view and a license activation screen. OnViewLoaded turns the container payload into
 * Url, taking either a Uri as given or a string that parses as a relative or absolute URI.
 * ApplyLicenseAsync posts LicenseText to the service endpoint and stores the answer in
 * ActivationInfo or ErrorMessage. StartApp hands ActivationInfo back to the opener by closing the
 * container with true.
 */
using Telvevan.Core;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class WebViewModel : ViewModelBase
    {
        private IViewContainer _childWindow;
        private string _licenseText;
        private string _errorMessage;
        private ActivationInfo _activationInfo;
        private bool _showLicenseMention;
        IServiceManager _serviceManager;

        public WebViewModel(IServiceContainer scope) : base(scope)
        {
            _serviceManager = scope.Resolve<IServiceManager>();
        }

        /// <summary>
        /// A payload that is neither a Uri nor a well-formed URI string leaves Url unchanged. A
        /// null payload fails both tests.
        /// </summary>
        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            var url = ViewContainer?.Payload;
            if (url is Uri)
            {
                Url = (Uri)url;
            }else if (Uri.IsWellFormedUriString(url?.ToString(), UriKind.RelativeOrAbsolute))
            {
                Url = new Uri(url?.ToString(), UriKind.RelativeOrAbsolute);
            }
        }

        /// <summary>
        /// Also announces ApplyLicenseEnabled, so anything bound to that name is re-read whenever
        /// the text actually changes.
        /// </summary>
        public string LicenseText
        {
            get { return _licenseText; }
            set
            {
                if (_licenseText != value)
                {
                    this._licenseText = value;
                    OnPropertyChanged("LicenseText");
                    OnPropertyChanged("ApplyLicenseEnabled");
                }
            }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set
            {
                if (_errorMessage != value)
                {
                    _errorMessage = value;
                    OnPropertyChanged("ErrorMessage");
                }
            }
        }

        /// <summary>
        /// Reference comparison decides whether to notify. A change also announces AppIsActivated
        /// and LicenseMention, so bindings to those names re-read.
        /// </summary>
        public ActivationInfo ActivationInfo
        {
            get { return _activationInfo; }
            set
            {
                if (_activationInfo != value)
                {
                    _activationInfo = value;
                    OnPropertyChanged("ActivationInfo");
                    OnPropertyChanged("AppIsActivated");
                    OnPropertyChanged("LicenseMention");
                }
            }
        }

        public bool ShowLicenseMention
        {
            get { return _showLicenseMention; }
            set
            {
                if (_showLicenseMention != value)
                {
                    _showLicenseMention = value;
                    OnPropertyChanged("ShowLicenseMention");
                }
            }
        }

        public Uri Url { get; internal set; }

        


        /// <summary>
        /// Sends the license text as the request body to the service endpoint with "/setlicense"
        /// appended. A reported error goes to ErrorMessage. A returned ActivationInfo is stored and
        /// its Message shown, and a reply with neither sets a placeholder message. The request runs
        /// inside Task.Factory.StartNew, so this method returns without waiting for the reply.
        /// </summary>
        private void ApplyLicenseAsync()
        {
            ExecuteOnUIThread(() => IsBusy = true);

            Task.Factory.StartNew(async () =>
            {
                WebClient request = new WebClient();
                var serverUrl = _serviceManager.GetServiceEndpoint() + "/setlicense";
                var content = new StringContent(LicenseText);
                var response = await request.Post<ActivationInfo>(serverUrl, content);
                if (response.HasError)
                {
                    ErrorMessage = response.Error;
                }
                else if (response.Value != null)
                {
                    ActivationInfo = response.Value;
                    ErrorMessage = response.Value.Message;
                }
                else
                {
                    ErrorMessage = "Todo";
                }
            });
            ExecuteOnUIThread(() => IsBusy = false);
        }

        private void StartApp()
        {
            // Passes ActivationInfo as the payload, which is null if no license answer has been
            // stored, and closes with true.
            ViewContainer.Payload = ActivationInfo;
            ViewContainer.Close(true);
        }
    }
}

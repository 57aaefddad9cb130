/*
 * Shows the login popup and drives its three paths: password login, password reset, and QR-code
 * login. Password login and the final step of QR-code login both go through LoginWith, which
 * reports the outcome through ErrorMessage and closes the popup on success. QR-code login runs in
 * this order: StartDeviceFlow shows the QR code and starts PollDeviceToken without awaiting it.
 * PollDeviceToken stores the approved account and access token and reveals the auth-code boxes.
 * ProcessAuthCode then logs in with that account, the typed code and the token. IsDeviceFlowing
 * stays true from authorization until the flow expires, fails or logs in, so no second flow can
 * start in between. CheckActivation runs on each payload and on each service reconnect to decide
 * whether the licence import is offered.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using IdentityModel;
using IdentityModel.Client;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.MessageEvent;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Desktop.Command;
using Telvevan.FSConnect.Localization;
using AuthStatus = Telvevan.FibroViewLite.Client.AuthStatus;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    /// <summary>
    /// Login screen (opened full screen by MainViewModel.OpenLoginCommand with the state "Login"):
    /// password login, password reset with a recovery code, and QR-code login. QR-code login runs
    /// the OAuth device flow against the ESCloud authority: the verification address is shown as a
    /// QR code, and once the phone has approved it the four auth-code boxes take the code that
    /// completes the login.
    /// </summary>
    public class LoginViewModel : PopupViewModel
    {
        /// <summary>
        /// Only Reset switches the view to the reset form. Lock still counts as a login state, but
        /// it pre-fills the current user's name.
        /// </summary>
        private const string State_Login = "Login";
        private const string State_Reset = "Reset";
        private const string State_Lock = "Lock";

        /// <summary>
        /// The view registers here for "QRCodeLogin", "pwdLogin", "HideLoginAdorner" and
        /// "OpenLoginAdorner"; the main window for "LoginSuccess".
        /// </summary>
        public readonly IMessageManager _messgeEvent;
        private readonly IUserManager _userManager;

        /// <summary>
        /// The view starts in the Login state until OnSetpayload says otherwise.
        /// </summary>
        private string _state = State_Login;
        private string _userName;
        private string _password;
        private string _comfirmPassword;
        private string _recoveryCode;
        private string _errorMessage;
        private string _authCode1;
        private string _authCode2;
        private string _authCode3;
        private string _authCode4;
        private bool _isDeviceFlowing;
        private bool _isShowImportLicenseCommand;
        private Visibility _authCodeVisibility = Visibility.Collapsed;
        private ImageSource _qrCodeImage;

        /// <summary>
        /// Set by PollDeviceToken when the phone approves and read by ProcessAuthCode. Cleared only
        /// after a successful auth-code login.
        /// </summary>
        private string _deviceFlowAccount;
        private string _deviceFlowToken;

        public LoginViewModel(IServiceContainer scope) : base(scope)
        {
            _messgeEvent = scope.Resolve<IMessageManager>();
            _userManager = scope.Resolve<IUserManager>();
        }

        #region Binding Properties

        /// <summary>Login, Reset or Lock: the view's visual state.</summary>
        public string State
        {
            get => _state;
            set
            {
                // Only on an actual change: clears the old error so a message from one state does
                // not show in the other, and refreshes both derived flags.
                if (SetProperty(ref _state, value))
                {
                    ErrorMessage = null;
                    RaisePropertyChanged(nameof(IsLoginState));
                    RaisePropertyChanged(nameof(IsResetState));
                }
            }
        }

        public bool IsLoginState => State != State_Reset;

        public bool IsResetState => State == State_Reset;

        /// <summary>
        /// Read from configuration on every get. Both login calls pass it as the server to log in
        /// to.
        /// </summary>
        public string ServerHost => _configuration.GetStringValue("Server.EndPoint");

        public string UserName
        {
            get => _userName;
            set => SetProperty(ref _userName, value);
        }

        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value);
        }

        public string ComfirmPassword
        {
            get => _comfirmPassword;
            set => SetProperty(ref _comfirmPassword, value);
        }

        public string RecoveryCode
        {
            get => _recoveryCode;
            set => SetProperty(ref _recoveryCode, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        public bool EnableQRCodeLogin => _configuration.GetValue<bool>("OtherSetting.EnableQRCodeLogin");

        /// <summary>True while a device flow waits for the phone or for the auth code.</summary>
        public bool IsDeviceFlowing
        {
            get => _isDeviceFlowing;
            set => SetProperty(ref _isDeviceFlowing, value);
        }

        /// <summary>True when the server has no valid licence: the licence import is offered instead of QR login.</summary>
        public bool IsShowImportLicenseCommand
        {
            get => _isShowImportLicenseCommand;
            set => SetProperty(ref _isShowImportLicenseCommand, value);
        }

        public Visibility AuthCodeVisibility
        {
            get => _authCodeVisibility;
            set => SetProperty(ref _authCodeVisibility, value);
        }

        public ImageSource QRCodeImage
        {
            get => _qrCodeImage;
            set => SetProperty(ref _qrCodeImage, value);
        }

        public string AuthCode1 { get => _authCode1; set => SetProperty(ref _authCode1, value); }
        public string AuthCode2 { get => _authCode2; set => SetProperty(ref _authCode2, value); }
        public string AuthCode3 { get => _authCode3; set => SetProperty(ref _authCode3, value); }
        public string AuthCode4 { get => _authCode4; set => SetProperty(ref _authCode4, value); }

        #endregion

        #region Commands

        /// <summary>
        /// Each get builds a new RelayCommand. Exceptions stay inside Login, because LoginWith
        /// catches them.
        /// </summary>
        public ICommand LoginCommand => new RelayCommand(async () => await Login());

        public ICommand ForgetPasswordCommand => new RelayCommand(() => State = State_Reset);

        public ICommand ReturnToLoginCommand => new RelayCommand(() => State = State_Login);

        public ICommand ResetPasswordCommand => new RelayCommand(async () => await ResetPassword());

        private ChildWindowCommand _importLicenseCommand;
        public ICommand ImportLicenseCommand
        {
            get
            {
                // Resolved once and cached. Its callback re-runs CheckActivation when the
                // activation window closes, so an imported licence hides the import command.
                if (_importLicenseCommand == null)
                {
                    _importLicenseCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options",
                        new OpenWindowOptions
                        {
                            View = "ActivationView",
                            Size = new Size(600, 360),
                            Title = Telvevan.FSConnect.Localization.Resources.Title_ChildWindow_Activation_Wizard,
                            OpenModal = true,
                            CanClose = true,
                            Callback = r => CheckActivation()
                        }));
                }
                return _importLicenseCommand;
            }
        }

        #endregion

        #region ViewModelBase Members

        protected override void OnSetpayload(object payload)
        {
            // A null or non-string payload opens the Login state.
            State = payload as string ?? State_Login;
            // In Lock, the name comes from the current user, or null when there is none. Other
            // states keep what was typed. The password is cleared on every payload.
            UserName = State == State_Lock ? _userManager.CurrentUser?.UserName : UserName;
            Password = null;
            CheckActivation();
        }

        protected override void OnServiceConnected(object sender, EventArgs e)
        {
            base.OnServiceConnected(sender, e);
            CheckActivation();
        }

        #endregion

        #region Methods

        /// <summary>
        /// This method is async void and nothing awaits it, so every exception is caught and logged
        /// here. When not connected, the flag keeps its last value.
        /// </summary>
        private async void CheckActivation()
        {
            try
            {
                if (!IsConnected)
                    return;
                var info = await _serviceManager.GetActivationInfoAsync();
                // No activation info counts the same as not activated.
                IsShowImportLicenseCommand = info == null || !info.IsActivated;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        private async Task Login()
        {
            // An empty user name or password fails locally with the generic message, without
            // calling the server.
            if (string.IsNullOrEmpty(UserName) || string.IsNullOrEmpty(Password))
            {
                ErrorMessage = Telvevan.FSConnect.Localization.Resources.LoginView_Message_LoginFailed;
                return;
            }
            await LoginWith(() => _userManager.Login(ServerHost, UserName, Password, true));
        }

        /// <summary>
        /// ErrorMessage is cleared first and set again only on failure. ProcessAuthCode relies on
        /// this to tell success from failure.
        /// </summary>
        private async Task LoginWith(Func<Task<AuthStatus>> login)
        {
            try
            {
                SetBusy(true);
                ErrorMessage = null;
                var status = await login();
                if (status == AuthStatus.LI_Success)
                {
                    // On success, sends LoginSuccess to the main window, writes an audit log
                    // entry, clears the auth-code boxes and password, and closes the popup with
                    // true.
                    _messgeEvent.Send(new MessageEventModel { Data = "LoginSuccess" });
                    await _userManager.CreateAuditLog(new AuditLog { Place = "用户登录登出", Operate = "用户登录系统成功", Result = "成功" });
                    ResetInpout();
                    Password = null;
                    Close(true);
                }
                else
                {
                    // On failure, the status is appended to the localized text, giving for example
                    // "<failed text> (status)". An exception puts its own message there instead.
                    ErrorMessage = $"{Telvevan.FSConnect.Localization.Resources.LoginView_Message_LoginFailed} ({status})";
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                ErrorMessage = ex.Message;
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async Task ResetPassword()
        {
            try
            {
                // Checks user name, new password, and that the confirmation matches. The recovery
                // code is passed on as it is, even when empty.
                if (string.IsNullOrEmpty(UserName) || string.IsNullOrEmpty(Password) || Password != ComfirmPassword)
                {
                    ErrorMessage = Telvevan.FSConnect.Localization.Resources.LoginView_Message_ResetPasswordFailed;
                    return;
                }
                SetBusy(true);
                var status = await _userManager.ResetPassword(UserName, Password, RecoveryCode);
                // On success, the recovery code and confirmation are cleared and the view returns
                // to Login. The user name and new password stay filled in.
                if (status == AuthStatus.RP_Success)
                {
                    ShowMessage(Telvevan.FSConnect.Localization.Resources.LoginView_Message_ResetPasswordSuccess);
                    RecoveryCode = null;
                    ComfirmPassword = null;
                    State = State_Login;
                }
                else
                {
                    ErrorMessage = $"{Telvevan.FSConnect.Localization.Resources.LoginView_Message_ResetPasswordFailed} ({status})";
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                ErrorMessage = ex.Message;
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Clears the four auth-code boxes.
        /// </summary>
        public void ResetInpout()
        {
            AuthCode1 = AuthCode2 = AuthCode3 = AuthCode4 = string.Empty;
            ErrorMessage = null;
        }

        /// <summary>
        /// Starts an OAuth device flow at the ESCloud authority and shows its verification address
        /// as a QR code; then polls for the token until the phone approves or the code expires.
        /// </summary>
        public async Task StartDeviceFlow()
        {
            // Ignored while a flow is already waiting for the phone or the auth code.
            if (IsDeviceFlowing)
                return;
            try
            {
                var authority = _configuration.GetStringValue("ESCloudAuthoritySetting.ESCloudAuthority");
                var clientId = _configuration.GetStringValue("ESCloudAuthoritySetting.ClientId");
                var scope = _configuration.GetStringValue("ESCloudAuthoritySetting.Scope");
                // Without a configured authority, QR login silently does nothing and
                // IsDeviceFlowing stays false.
                if (string.IsNullOrEmpty(authority))
                    return;

                // This client is handed to PollDeviceToken and reused for every poll and the
                // user-info request.
                var http = new HttpClient();
                var disco = await http.GetDiscoveryDocumentAsync(authority);
                if (disco.IsError)
                {
                    _log.Info($"Device flow discovery failed: {disco.Error}");
                    return;
                }
                var authorization = await http.RequestDeviceAuthorizationAsync(new DeviceAuthorizationRequest
                {
                    Address = disco.DeviceAuthorizationEndpoint,
                    ClientId = clientId,
                    Scope = scope
                });
                if (authorization.IsError)
                {
                    _log.Info($"Device authorization failed: {authorization.Error}");
                    return;
                }

                // Set only after the device authorization succeeded, so a discovery or
                // authorization failure leaves QR login available again.
                IsDeviceFlowing = true;
                ExecuteOnUIThread(() =>
                {
                    // Prefers the complete verification URI, which carries the user code, and
                    // falls back to the plain one. The GDI bitmap is turned into a WPF image on
                    // the UI thread.
                    var bitmap = BarcodeHelper.GenerateQrCode(authorization.VerificationUriComplete ?? authorization.VerificationUri);
                    QRCodeImage = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(bitmap.GetHbitmap(), IntPtr.Zero,
                        Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                });

                // Not awaited: StartDeviceFlow returns while polling goes on in the background.
                // PollDeviceToken catches its own exceptions.
                _ = PollDeviceToken(http, disco, clientId, authorization);
            }
            catch (Exception ex)
            {
                IsDeviceFlowing = false;
                _log.Error(ex);
            }
        }

        private async Task PollDeviceToken(HttpClient http, DiscoveryDocumentResponse disco, string clientId, DeviceAuthorizationResponse authorization)
        {
            // The wait is at least one second, so an Interval of 0 becomes 1. Without ExpiresIn
            // the flow is given 300 seconds.
            var interval = Math.Max(authorization.Interval, 1);
            var expiresAt = DateTime.Now.AddSeconds(authorization.ExpiresIn ?? 300);
            try
            {
                while (DateTime.Now < expiresAt)
                {
                    // Each loop waits before it asks, so the first token request comes one
                    // interval after the QR code is shown.
                    await Task.Delay(TimeSpan.FromSeconds(interval));
                    var token = await http.RequestDeviceTokenAsync(new DeviceTokenRequest
                    {
                        Address = disco.TokenEndpoint,
                        ClientId = clientId,
                        DeviceCode = authorization.DeviceCode
                    });
                    if (token.IsError)
                    {
                        // Following the device-flow rules, authorization_pending means poll again
                        // and slow_down adds 5 seconds. For example, a 5-second interval becomes
                        // 10. Any other error ends the loop.
                        if (token.Error == OidcConstants.TokenErrors.AuthorizationPending)
                            continue;
                        if (token.Error == OidcConstants.TokenErrors.SlowDown)
                        {
                            interval += 5;
                            continue;
                        }
                        _log.Info($"Device flow failed: {token.Error}");
                        break;
                    }

                    var userInfo = await http.GetUserInfoAsync(new UserInfoRequest { Address = disco.UserInfoEndpoint, Token = token.AccessToken });
                    // The account is the preferred_username claim, falling back to sub. If neither
                    // is present it stays null, and ProcessAuthCode never logs in.
                    _deviceFlowAccount = userInfo.Claims?.FirstOrDefault(c => c.Type == "preferred_username")?.Value
                        ?? userInfo.Claims?.FirstOrDefault(c => c.Type == "sub")?.Value;
                    _deviceFlowToken = token.AccessToken;
                    // Hides the login adorner and reveals the four auth-code boxes. The return
                    // leaves IsDeviceFlowing true, so no new flow starts while the code is
                    // awaited.
                    ExecuteOnUIThread(() =>
                    {
                        _messgeEvent.Send(new MessageEventModel { Data = "HideLoginAdorner" });
                        AuthCodeVisibility = Visibility.Visible;
                    });
                    return;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
            // Reached on expiry, on a token error or after an exception, which allows a new QR
            // flow.
            IsDeviceFlowing = false;
        }

        /// <summary>
        /// Called after each change of an auth-code box: once all four digits are there, logs in
        /// with the account the device flow approved and the code as its second factor.
        /// </summary>
        public async void ProcessAuthCode()
        {
            // Null boxes add nothing. Boxes "1", "2", null and "4" give "124", which is too short,
            // so nothing happens until the total length reaches four.
            var code = $"{AuthCode1}{AuthCode2}{AuthCode3}{AuthCode4}";
            if (code.Length < 4 || string.IsNullOrEmpty(_deviceFlowAccount))
                return;

            // Uses the second Login overload, which also takes the access token from the device
            // flow and passes false as its last argument where password login passes true.
            await LoginWith(() => _userManager.Login(ServerHost, _deviceFlowAccount, code, _deviceFlowToken, false));
            // A non-empty ErrorMessage means LoginWith failed. The boxes are then emptied for
            // another try, while the account and token are kept.
            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                ResetInpout();
            }
            else
            {
                // On success the flow ends and the approved account and token are forgotten, so a
                // later login needs a new QR scan.
                IsDeviceFlowing = false;
                _deviceFlowAccount = null;
                _deviceFlowToken = null;
            }
        }

        #endregion
    }
}

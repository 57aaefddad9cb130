/*
 * Runs the popup that resets one user's password. OnSetpayload clears the password inputs and
 * copies the user's id, name, account and signature image from the payload. Reset copies the
 * inputs onto the held UserViewModel, validates them through the data annotations, and calls the
 * reset service. It then writes an audit log, and on success it clears the form and closes.
 */
namespace Telvevan.FSConnect.UserManagement.ViewModel {
    using Telvevan.Core;
    using Telvevan.Core.Data;
    using Telvevan.Core.Helpers;
    using Telvevan.Core.Pagination;
    using Telvevan.Core.Presentation;
    using Telvevan.Data;
    using Telvevan.FibroViewLite.Client;
    using Telvevan.FSConnect.Localization;
    using Telvevan.FSConnect.UserManagement.Services;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Data;
    using System.Linq;
    using System.Windows;

    public class ResetPasswordViewModel : PopupViewModel {
        private IUserManager _userManager;

        private IUserManagementService _userManagementService;

        #region InitProperty

        public RelayCommand ResetCommand { get; set; }
        public RelayCommand CancelCommand { get; set; }

        private int _id;

        public int ID {
            get { return _id; }
            set {
                _id = value;
                RaisePropertyChanged("ID");
            }
        }

        private string _account;

        public string Account {
            get { return _account; }
            set {
                _account = value;
                RaisePropertyChanged("Account");
            }
        }

        private string _password;

        /// <summary>
        /// RegularExpressionAttribute requires the whole value to match, so this means 4 to 16 word
        /// characters. "ab_12" passes, "ab-12" fails.
        /// </summary>
        [Required(AllowEmptyStrings = false)]
        [RegularExpression(@"\w{4,16}$", ErrorMessage = "{0}只能包含字母、数字、下划线, 长度4~16。")]
        public string Password {
            get { return _password; }
            set {
                _password = value;
                RaisePropertyChanged("Password");
            }
        }

        private string _password2;

        [Required(AllowEmptyStrings = false)]
        [Display(Name = "LoginView_Password", ResourceType = typeof(Resources))]
        public string Password2 {
            get { return _password2; }
            set {
                _password2 = value;
                RaisePropertyChanged("Password2");
            }
        }

        /// <summary>
        /// Starts as an empty instance, so Reset has an object to fill even without a payload.
        /// OnSetpayload replaces it with the caller's own object.
        /// </summary>
        private UserViewModel UserViewModel = new UserViewModel();

        private string _name;

        public string Name {
            get { return _name; }
            set {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        private string _comfirmPassword;

        /// <summary>
        /// Must equal Password2, which is checked with the other annotations in ValidateModel.
        /// </summary>
        [Compare("Password2")]
        [Required(AllowEmptyStrings = false)]
        [Display(Name = "LoginView_ComfirmPassword", ResourceType = typeof(Resources))]
        public string ComfirmPassword {
            get { return _comfirmPassword; }
            set {
                _comfirmPassword = value;
                RaisePropertyChanged("ComfirmPassword");
            }
        }

        private string _imageSouce;

        public string ImageSouce {
            get
            {
                return _imageSouce;
            }

            set
            {
                _imageSouce = value;
                RaisePropertyChanged("ImageSouce");
            }
        }

        #endregion InitProperty

        public ResetPasswordViewModel(IServiceContainer container) : base(container) {
            _container = container;
            _userManager = _container.Resolve<IUserManager>();
            _userManagementService = _container.Resolve<IUserManagementService>();
            ResetCommand = new RelayCommand(Reset, false);
            CancelCommand = new RelayCommand(Cancel, false);
        }

        /// <summary>
        /// Clears the password inputs before closing with false, so they do not come back if the
        /// popup is reused.
        /// </summary>
        private void Cancel() {
            this.Password = null;
            this.Password2 = null;
            this.ComfirmPassword = null;
            this.ViewContainer?.Close(false);
        }

        /// <summary>
        /// async void, so the caller cannot await it. The fields are written onto the held
        /// UserViewModel, which after a payload is the caller's own object.
        /// </summary>
        private async void Reset() {
            UserViewModel.Account = this.Account;
            // Password2 on the model takes the confirmation value, while this view model's own
            // Password2 is only validated.
            UserViewModel.Password2 = this.ComfirmPassword;
            UserViewModel.Password = this.Password;
            UserViewModel.ComfirmPassword = ComfirmPassword;
            if (ValidateModel("Account", "Password2", "ComfirmPassword", "Password")) {
                var status = await _userManagementService.ResetPasswordAsync(UserViewModel);
                // An audit entry is written for every validated attempt, marked as a success only
                // for AuthStatus.Success.
                await _userManager.CreateAuditLog(new Telvevan.Core.Data.AuditLog { Place = "用户管理", Operate = "重置用户密码" + ",用户账号:" + Account + ",显示名称:" + Name, Result = status == Telvevan.FibroViewLite.Client.AuthStatus.Success ? "成功" : "失败" });
                if (status == Telvevan.FibroViewLite.Client.AuthStatus.Success) {
                    ShowMessage("[" + Account + "] " + Resources.LoginView_Message_ResetPasswordSuccess);
                    Password = string.Empty;
                    ComfirmPassword = string.Empty;
                    this.Account = null;
                    this.Name = null;
                    this.Password = null;
                    this.Password2 = null;
                    this.ComfirmPassword = null;
                    this.ViewContainer?.Close(true);
                } else {
                    // A failure keeps the popup open and shows the numeric status code next to the
                    // message.
                    ShowNotification(NotificationType.Error, Resources.LoginView_Message_ResetPasswordFailed + ": " + ((int)status) + " " + Resources.Login_Message_Error);
                }
            }
        }

        /// <summary>
        /// Validates only the named properties and collects the results. Duplicate messages are
        /// shown once, joined by spaces, and it returns true only when no result is reported.
        /// </summary>
        private bool ValidateModel(params string[] fields) {
            var validationResults = new List<ValidationResult>();
            ICollection<ValidationResult> results;
            foreach (var f in fields) {
                ModelValidator.TryValidateProperty(this, f, out results);
                validationResults.AddRange(results);
            }
            if (validationResults.Count() > 0) {
                ShowNotification(NotificationType.Error, string.Join(" ", validationResults.Select(r => r.ErrorMessage).Distinct()));
            }
            return validationResults.Count() == 0;
        }

        protected override void OnSetpayload(object payload) {
            base.OnSetpayload(payload);
            // Clears the password inputs first, so a reused popup never shows values typed for
            // another user.
            this.Password = null;
            this.Password2 = null;
            this.ComfirmPassword = null;
            if (payload != null && payload is UserViewModel) {
                var userInfo = payload as UserViewModel;
                UserViewModel = userInfo;
                this.ID = userInfo.ID;
                this.Name = userInfo.Name;
                this.Account = userInfo.Account;
                ImageSouce = null;
                // When the user has no image string, ImageSouce stays null and an informational
                // notice says no signature image was found.
                if (!string.IsNullOrEmpty(userInfo.ImageString))
                {
                    ImageSouce = userInfo.ImageString;
                    return;
                }

                ShowNotification(NotificationType.Information, "未找到图片签名");
            }
        }

        protected override void OnViewLoaded() {
            base.OnViewLoaded();
        }
    }
}

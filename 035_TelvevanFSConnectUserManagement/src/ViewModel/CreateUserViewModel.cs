/*
 * Runs a popup for creating a user. Each time the view loads, the form is reset, the role list is
 * rebuilt from RoleEnum and institutions are fetched in the background. The view binds to the
 * properties, and ImportImageCommand picks a signature image that is shown through ImageSouce.
 * CreateCommand validates four properties with data annotations and sends a UserViewModel through
 * IUserManagementService, with the image compressed and base64-encoded and the institution ids
 * comma-joined. It then writes an audit log, and on a bool result it clears the form and closes
 * the popup with true. CancelCommand closes it with false.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Helpers;
using Telvevan.Core.Pagination;
using Telvevan.Core.Presentation;
using Telvevan.Data;

using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.ExpertInstitution.Client;
using Telvevan.FSConnect.Localization;
using Telvevan.FSConnect.UserManagement.Common;
using Telvevan.FSConnect.UserManagement.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Telvevan.FSConnect.UserManagement.ViewModel
{
    /// <summary>
    /// The bound properties hold all form state, and Create reads them when it builds the request.
    /// </summary>
    public class CreateUserViewModel : PopupViewModel
    {
        #region Private fields

        /// <summary>
        /// Read only in OnViewLoaded, to compare the current user's role code.
        /// </summary>
        private readonly IUserManager _usermanager;
        private readonly IInstitutionService _institutionService;
        /// <summary>
        /// Used only by Create to write the audit log entry.
        /// </summary>
        private readonly IUserManager _userManager;

        private System.Collections.ObjectModel.ObservableCollection<RoleEnum> _roleNames;
        /// <summary>
        /// Backing field for Institutions, which is replaced whole by GetInstitutions.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<Telvevan.Core.Institution> institution;
        /// <summary>
        /// Backing field for SelectedInstitution, which Create reads directly to build the id list
        /// and clears after a successful create.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<Telvevan.Core.Institution> selectedInstitution;
        private Telvevan.FibroViewLite.Client.IInstitutionUserServiceProxy _institutionUserService;
        private RoleEnum _selectedRole;
        private string _password;
        private string _password2;
        private string _account;
        private string _name;
        private DateTimeOffset _createTime;
        private int _ID;
        private string _extendID;
        private BitmapImage _imageSouce;
        private bool _isValid;
        private readonly Telvevan.FibroViewLite.Client.IUserManagementService _userManagementService;
        private readonly Telvevan.FibroViewLite.Client.IConfigurationService _configService;
        #endregion

        /// <summary>
        /// The collections start empty so that bindings have a non-null source before OnViewLoaded
        /// fills them.
        /// </summary>
        public CreateUserViewModel(Telvevan.Core.IServiceContainer container) : base(container)
        {
            _container = container;
            _usermanager = container.Resolve<IUserManager>();
            _institutionService = container.Resolve<IInstitutionService>();
            _userManagementService = _container.Resolve<IUserManagementService>();
            _configService = container.Resolve<Telvevan.FibroViewLite.Client.IConfigurationService>();
            _userManager = _container.Resolve<Telvevan.FibroViewLite.Client.IUserManager>();
            CreateCommand = new RelayCommand(Create);
            CancelCommand = new RelayCommand(Cancel);
            ImportImageCommand = new RelayCommand(ImportImage);

            RoleNames = new System.Collections.ObjectModel.ObservableCollection<RoleEnum>();
            Institutions = new System.Collections.ObjectModel.ObservableCollection<Telvevan.Core.Institution>();
            SelectedInstitution = new System.Collections.ObjectModel.ObservableCollection<Telvevan.Core.Institution>();
        }

        /// <summary>
        /// Only a file Uri is stored in ImageSouce here; Create later reopens that file by its
        /// local path.
        /// </summary>
        private void ImportImage()
        {
            //实例化对话框,过滤图片格式,获取图片路径
            using (System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog { Filter = "图像文件|*.jpg;*.png;*.jpeg;*.bmp;*.gif|所有文件|*.*" })
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    try
                    {
                        ImageSouce = new BitmapImage(new Uri(dialog.FileName));
                    }
                    catch (Exception ex)
                    {
                        // On a load failure the previous ImageSouce stays in place.
                        ShowErrorMessage(ex);
                    }
                }
            }
        }

        private void Cancel()
        {
            ViewContainer?.Close(false);
        }
        /// <summary>
        /// Because this is async void, every exception from the awaited calls must be caught inside
        /// it, so the outer catch covers the whole flow.
        /// </summary>
        private async void Create()
        {
            try
            {
                // Stays empty when there is no image or the file has gone, and the user is still
                // created with an empty ImageString.
                string strImageString = string.Empty;
                if (ImageSouce != null)
                {
                    // Works because ImportImage builds the BitmapImage from a file Uri, so
                    // UriSource is set.
                    string imagePath = ImageSouce.UriSource.LocalPath;
                    if (System.IO.File.Exists(imagePath))
                    {
                        using (FileStream imageStream = File.OpenRead(imagePath))
                        {
                            long picLength = imageStream.Length;
                            // The compressed bytes, not the raw file contents, are what get
                            // base64-encoded.
                            var picBuffer = ImageHelper.CompressionImage(imageStream, 10);
                            imageStream.Close();
                            strImageString = Convert.ToBase64String(picBuffer);
                        }
                    }
                    else
                    {
                        ShowMessage("签名图片路径不存在" + imagePath);
                    }
                }
                else
                {
                    ShowMessage("未添加签名图片");
                }
                // Only these four properties are checked, and creation goes ahead only when all of
                // them pass.
                if (ValidateModel("Account", "Password2", "Password", "Name"))
                {
                    // For example, selected institutions with ids 3 and 7 give "3,7", and an empty
                    // selection gives an empty string.
                    string institutionIdString = String.Join(",", selectedInstitution.Select(s => s.InstitutionId));
                    // The result is typed object: a bool means the call succeeded, and any other
                    // value is passed to the error notification.
                    object status = await _userManagementService.CreateUserAsync(new UserViewModel()
                    {
                        Account = Account,
                        CreateTime = DateTime.Now.ToString(),
                        ExtendID = ExtendID,
                        Name = Name,
                        Password = Password,
                        Password2 = Password2,
                        RoleCode = SelectedRole.ToString(),
                        ImageString = strImageString,
                        InstitutionId = institutionIdString,
                        IsValid = IsValid
                    });
                    AuditLog log = new AuditLog();
                    log.Place = "用户管理";
                    log.Operate = "创建用户,用户账号:" + Account + ",显示名称:" + Name;
                    // Any bool counts as success here, whether it is true or false, matching the
                    // branch below.
                    log.Result = status is bool ? "成功" : "失败";
                    // This is awaited before the UI reacts, so if audit logging throws, the catch
                    // shows the error and the form is not reset or closed.
                    await _userManager.CreateAuditLog(log);
                    if (status is bool)
                    {
                        ShowMessage("用户添加成功");
                        //重置数据
                        Account = null;
                        // Only resets the bound field; the request above takes its own
                        // DateTime.Now string.
                        CreateTime = DateTime.Now;
                        ExtendID = null;
                        Name = null;
                        Password = null;
                        Password2 = null;
                        SelectedRole = RoleEnum.None;
                        ImageSouce = null;
                        IsValid = false;
                        selectedInstitution.Clear();
                        // Passing true tells the opener that a user was created, while Cancel
                        // passes false.
                        ViewContainer?.Close(true);
                    }
                    else
                    {
                        // The dynamic cast makes overload resolution happen at run time on the
                        // actual type of status.
                        ShowNotification(NotificationType.Error, (dynamic)status);
                    }
                }
                    
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex);
            }
        }

        //validate the given properties of the user
        private bool ValidateModel(params string[] fields)
        {
            List<System.ComponentModel.DataAnnotations.ValidationResult> validationResults = new List<System.ComponentModel.DataAnnotations.ValidationResult>();
            ICollection<System.ComponentModel.DataAnnotations.ValidationResult> errors = null;
            foreach (var field in fields)
            {
                ModelValidator.TryValidateProperty(this, field, out errors);
                validationResults.AddRange(errors);
            }
            if (validationResults.Count() > 0)
            {
                ShowNotification(NotificationType.Error, string.Join(" ", validationResults.Select(r => r.ErrorMessage).Distinct()));
            }
            return validationResults.Count() == 0;
        }

        protected override void OnSetpayload(object payload)
        {
            base.OnSetpayload(payload);
        }

        /// <summary>
        /// Runs on every load, so a reopened popup starts with a blank form, the REC role and no
        /// image.
        /// </summary>
        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();

            SelectedRole = RoleEnum.REC;
            Name = string.Empty;
            Password = string.Empty;
            Password2 = string.Empty;
            ExtendID = string.Empty;
            Account = string.Empty;
            ImageSouce = null;
            GetRoles();
            // Not awaited, so the view finishes loading first and Institutions is filled whenever
            // the query returns.
            Task.Run(async () => await GetInstitutions());
            // The role code is compared with the lowercase enum name, for example "app_mgr".
            // GetRoles has already run synchronously, so the removal applies to the freshly built
            // list.
            if (_usermanager?.CurrentUser.RoleCode == RoleEnum.APP_MGR.ToString().ToLower())
            {
                RoleNames.Remove(RoleEnum.SYS_MGR);
            }
        }

        /// <summary>
        /// Builds a new collection from every RoleEnum value except None and assigns it, which
        /// replaces whatever list the view was bound to.
        /// </summary>
        private void GetRoles()
        {
            var roleEnums = System.Enum.GetValues(typeof(RoleEnum))?.OfType<RoleEnum>()
                ?.ToObservableCollection();
            roleEnums.Remove(RoleEnum.None);
            if (roleEnums != null)
                RoleNames = roleEnums;
        }
        private async Task GetInstitutions()
        {
            var institutions = await _institutionService.QueryAsync();
            // A null result leaves the previous Institutions collection unchanged.
            if (institutions == null) return;
            Institutions = new System.Collections.ObjectModel.ObservableCollection<Telvevan.Core.Institution>(institutions);
        }
        public void SelectedInstitutionChangedCommand()
        {
        }

        public System.Collections.ObjectModel.ObservableCollection<RoleEnum> RoleNames
        {
            get { return _roleNames; }
            set
            {
                _roleNames = value;
                RaisePropertyChanged("RoleNames");
            }
        }
        public System.Collections.ObjectModel.ObservableCollection<Telvevan.Core.Institution> Institutions
        {
            get { return institution; }
            set
            {
                institution = value;
                RaisePropertyChanged("Institutions");
            }
        }

        [Required(AllowEmptyStrings = false)]
        public System.Collections.ObjectModel.ObservableCollection<Telvevan.Core.Institution> SelectedInstitution
        {
            get { return selectedInstitution; }
            set
            {
                selectedInstitution = value;
                RaisePropertyChanged("SelectedInstitution");
            }

        }
        public RoleEnum SelectedRole
        {
            get { return _selectedRole; }
            set
            {
                _selectedRole = value;
                RaisePropertyChanged("SelectedRole");
            }
        }
        /// <summary>
        /// Allows 4 to 16 letters, digits or underscores; "ab_12" passes and "ab" fails.
        /// </summary>
        [Required(AllowEmptyStrings = false)]
        [Display(Name = "LoginView_Password", ResourceType = typeof(Resources))]
        [RegularExpression("^[a-zA-Z0-9_]{4,16}$", ErrorMessage = "{0}只能包含字母、数字、下划线, 长度4~16。")]
        public string Password
        {
            get { return _password; }
            set
            {
                _password = value;
                RaisePropertyChanged("Password");
            }
        }
        /// <summary>
        /// Compare requires the value to equal Password, and the error names it with the same
        /// display resource as Password.
        /// </summary>
        [Required(AllowEmptyStrings = false)]
        [Display(Name = "LoginView_Password", ResourceType = typeof(Resources))]
        [Compare("Password")]
        public string Password2
        {
            get { return _password2; }
            set
            {
                _password2 = value;
                RaisePropertyChanged("Password2");
            }
        }
        /// <summary>
        /// Needs a leading letter followed by 1 to 15 word characters, 2 to 16 in total; "a1"
        /// passes and "1a" fails. In .NET, \w also matches Unicode letters.
        /// </summary>
        [Required(AllowEmptyStrings = false)]
        [Display(Name = "LoginView_UserName", ResourceType = typeof(Resources))]
        [RegularExpression("^[a-zA-Z]\\w{1,15}$", ErrorMessage = "账号只能包含字母、数字、下划线, 以字母开头, 长度2~16。")]
        public string Account
        {
            get { return _account; }
            set
            {
                _account = value;
                RaisePropertyChanged("Account");
            }
        }
        [Display(Name = "用户名填写错误")]
        [Required(AllowEmptyStrings = false)]
        [RegularExpression("^[\\w\\u4e00-\\u9fa5]+$", ErrorMessage = "显示名称只能包含字母、数字、下划线,长度2~16。")]
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }
        /// <summary>
        /// Shown in the form but never sent, since the request builds its own timestamp.
        /// </summary>
        public DateTimeOffset CreateTime
        {
            get { return _createTime; }
            set
            {
                _createTime = value;
                RaisePropertyChanged("CreateTime");
            }
        }
        public int ID
        {
            get { return _ID; }
            set
            {
                _ID = value;
                RaisePropertyChanged("ID");
            }
        }
        public string ExtendID
        {
            get { return _extendID; }
            set
            {
                _extendID = value;
                RaisePropertyChanged("ExtendID");
            }
        }
        /// <summary>
        /// Serves as the preview source, and Create uses its UriSource to reread the image file.
        /// </summary>
        public BitmapImage ImageSouce
        {
            get { return _imageSouce; }
            set
            {
                _imageSouce = value;
                RaisePropertyChanged("ImageSouce");
            }
        }
        /// <summary>
        /// Sent as-is in the request and set back to false after a successful create.
        /// </summary>
        public bool IsValid
        {
            get { return _isValid; }
            set
            {
                _isValid = value;
                RaisePropertyChanged("IsValid");
            }
        }

        /// <summary>
        /// All three commands are assigned in the constructor and bound by the view.
        /// </summary>
        public RelayCommand CreateCommand { set; get; }
        public RelayCommand CancelCommand { set; get; }
        public RelayCommand ImportImageCommand { get; set; }
    }
}

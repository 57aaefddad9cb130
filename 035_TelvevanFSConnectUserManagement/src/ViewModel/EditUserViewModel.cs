/*
 * Drives the popup that edits an existing user. OnSetpayload copies a UserViewModel into bindable
 * properties, fills the role and institution lists, and then snapshots the editable values so
 * IsDirty can compare later edits against them. Edit checks the name and then, on a worker thread,
 * saves the user, binds the chosen institutions and writes an audit log. After that it goes back
 * to the UI thread to report the result, clear the form and close. A successful save also starts
 * SetInstitutionUser, which writes the selected institutions' device serial numbers into a cloned
 * configuration and saves it into the live one.
 */
namespace Telvevan.FSConnect.UserManagement.ViewModel
{
    using Dapper;
    using Telvevan.Core;
    using Telvevan.Core.Data;
    using Telvevan.Core.Pagination;
    using Telvevan.Core.Presentation;
    using Telvevan.Data;
    using Telvevan.FibroViewLite.Client;
    using Telvevan.FSConnect.UserManagement.Common;
    using Telvevan.FSConnect.UserManagement.Services;
    using MicroOrm.Dapper.Repositories;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Forms;

    public class EditUserViewModel : PopupViewModel
    {
        /// <summary>
        /// Cloned from _configuration in the constructor. TargetDevices reads and writes this copy,
        /// and the live configuration only receives it when SetInstitutionUser calls ApplyChanges.
        /// </summary>
        private Telvevan.Core.IConfiguration _copyConfig;
        private IServiceContainer _container;
        private readonly IUserManager _usermanager;
        private readonly IUserManagementService _userManagementService;
        private readonly Telvevan.FibroViewLite.ExpertInstitution.Client.IInstitutionService _institutionService;
        /// <summary>
        /// Holds the payload object itself; the edit builds a fresh UserViewModel rather than
        /// changing this one.
        /// </summary>
        private UserViewModel oldUserInfo;
        private IUserManager _userManager;
        private IInstitutionUserServiceProxy _institutionUserService;
        #region InitProperty

        /// <summary>
        /// Set false by OnSetpayload when the edited user's role code names an administrator or
        /// service role, so that role is shown read-only.
        /// </summary>
        private bool displayComboBoxVisibility;

        public bool DisplayComboBoxVisibility
        {
            get { return displayComboBoxVisibility; }
            set
            {
                displayComboBoxVisibility = value;
                RaisePropertyChanged("DisplayComboBoxVisibility");
            }
        }

        private bool displayTextBlockVisibility;

        public bool DisplayTextBlockVisibility
        {
            get { return displayTextBlockVisibility; }
            set
            {
                displayTextBlockVisibility = value;
                RaisePropertyChanged("DisplayTextBlockVisibility");
            }
        }

        public RelayCommand CancelCommand
        {
            get; set;
        }

        public RelayCommand EditCommand
        {
            get; set;
        }

        public RelayCommand ImportImageCommand
        {
            get; set;
        }

        private int _id;

        public int ID
        {
            get { return _id; }
            set
            {
                _id = value;
                RaisePropertyChanged("ID");
            }
        }

        private string _account;

        public string Account
        {
            get { return _account; }
            set
            {
                _account = value;
                RaisePropertyChanged("Account");
            }
        }

        /// <summary>
        /// Role choices for the combo box, rebuilt by GetRoles on every payload. Assigning it
        /// replaces the whole collection.
        /// </summary>
        private ObservableCollection<RoleEnum> _roleNames;

        public ObservableCollection<RoleEnum> RoleNames
        {
            get { return _roleNames; }
            set
            {
                _roleNames = value;
                RaisePropertyChanged("RoleNames");
                this.OnPropertyChanged("IsDirty");
            }
        }

        private string _extendIDId;

        public string ExtendID
        {
            get { return _extendIDId; }
            set
            {
                _extendIDId = value;
                RaisePropertyChanged("ExtendID");
                this.OnPropertyChanged("IsDirty");
            }
        }

        private string _name;

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
                this.OnPropertyChanged("IsDirty");
            }
        }

        private RoleEnum _selectedRole;

        public RoleEnum SelectedRole
        {
            get { return _selectedRole; }
            set
            {
                _selectedRole = value;
                RaisePropertyChanged("SelectedRole");
                this.OnPropertyChanged("IsDirty");
            }
        }

        /// <summary>
        /// Base64 image data. ImportImage fills it from a compressed file and Edit sends it as
        /// ImageString.
        /// </summary>
        private string _imageSouce;

        public string ImageSouce
        {
            get
            {
                return _imageSouce;
            }

            set
            {
                _imageSouce = value;
                RaisePropertyChanged("ImageSouce");
                this.OnPropertyChanged("IsDirty");
            }
        }

        /// <summary>
        /// Edit sends the backing field directly. ImportImage sets that field without a change
        /// notification, so bindings to ImagePath do not see the new path.
        /// </summary>
        private string imagePath;

        public string ImagePath
        {
            get
            {
                return imagePath;
            }

            set
            {
                imagePath = value; RaisePropertyChanged("ImagePath");
            }
        }

        /// <summary>
        /// False when the account is one of the protected names built in OnSetpayload, which locks
        /// the IsValid toggle in the view.
        /// </summary>
        private bool _isValidEnabled;

        public bool IsValidEnabled
        {
            get
            {
                return _isValidEnabled;
            }
            set
            {
                _isValidEnabled = value; RaisePropertyChanged("IsValidEnabled");
            }
        }

        private bool _isValid;

        public bool IsValid
        {
            get
            {
                return _isValid;
            }

            set
            {
                _isValid = value; RaisePropertyChanged("IsValid");
            }
        }

        /// <summary>
        /// Baseline values keyed by property name, filled by ResetObservableFields. It stays empty
        /// until the first snapshot, and IsDirty is false while it is empty.
        /// </summary>
        private readonly IDictionary<string, object> _observedFields = new Dictionary<string, object>();
        private ObservableCollection<Institution> institutions;

        public ObservableCollection<Institution> Institutions
        {
            get { return institutions; }
            set { institutions = value; RaisePropertyChanged("Institutions"); }
        }

        private ObservableCollection<Institution> selectedInstitution;

        /// <summary>
        /// The dirty check compares this collection by reference, so adding or removing items in
        /// place does not change IsDirty. Only assigning a different collection does.
        /// </summary>
        public ObservableCollection<Institution> SelectedInstitution
        {
            get { return selectedInstitution; }
            set { selectedInstitution = value; RaisePropertyChanged("SelectedInstitution"); this.OnPropertyChanged("IsDirty"); }
        }

        /// <summary>
        /// True when any of five snapshotted values differs from its current value. IsValid is
        /// snapshotted but is not part of this check.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                return IsObservableFieldChanged("Name", Name) ||
                    IsObservableFieldChanged("ExtendID", ExtendID) ||
                    IsObservableFieldChanged("ImageSouce", ImageSouce) ||
                    IsObservableFieldChanged("SelectedRole", SelectedRole) || IsObservableFieldChanged("SelectedInstitution", SelectedInstitution);
            }
        }

        #endregion InitProperty

        /// <summary>
        /// Resolves every service once from the container. The three commands are wired to private
        /// handlers, and SelectedInstitution starts as an empty collection so OnSetpayload and Edit
        /// can add to it and enumerate it.
        /// </summary>
        public EditUserViewModel(IServiceContainer container) : base(container)
        {
            _copyConfig = _configuration.Clone();
            _container = container;
            _usermanager = container.Resolve<IUserManager>();
            _userManagementService = _container.Resolve<IUserManagementService>();
            _institutionService = _container.Resolve<Telvevan.FibroViewLite.ExpertInstitution.Client.IInstitutionService>();
            _userManager = _container.Resolve<Telvevan.FibroViewLite.Client.IUserManager>();
            CancelCommand = new RelayCommand(Cancel, false);
            EditCommand = new RelayCommand(Edit, false);
            ImportImageCommand = new RelayCommand(ImportImage, false);
            _institutionUserService = _container.Resolve<Telvevan.FibroViewLite.Client.IInstitutionUserServiceProxy>();
            SelectedInstitution = new ObservableCollection<Institution>();
        }

        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
        }

        /// <summary>
        /// async void, so the caller does not wait. The institution query and the final snapshot
        /// finish later, and IsDirty stays on the earlier baseline until ResetObservableFields
        /// runs.
        /// </summary>
        protected override async void OnSetpayload(object payload)
        {
            this.DisplayTextBlockVisibility = false;
            this.DisplayComboBoxVisibility = true;
            // Rebuilds RoleNames before anything removes entries from it, so each payload starts
            // from the full list minus 访客.
            Init();
            if (payload is UserViewModel)
            {
                UserViewModel userInfo = payload as UserViewModel;
                if (!string.IsNullOrEmpty(userInfo.RoleCode) && userInfo.RoleCode != null)
                {
                    // Substring test on the lowercased code, so a code such as "service_admin"
                    // also switches to the text block.
                    if (userInfo.RoleCode.ToLower().Contains("administrator") || userInfo.RoleCode.ToLower().Contains("service"))
                    {
                        DisplayTextBlockVisibility = true;
                        DisplayComboBoxVisibility = false;
                        RaisePropertyChanged(nameof(DisplayTextBlockVisibility));
                        RaisePropertyChanged(nameof(DisplayComboBoxVisibility));
                    }
                }

                // The account cannot be enabled or disabled when it is "admin", "user" or the
                // signed-in user's own name. For example, a signed-in user editing their own
                // account gets IsValidEnabled false.
                List<string> notEditList = new List<string>() { "admin", "user", _userManager.CurrentUser.UserName };
                oldUserInfo = userInfo;
                ID = userInfo.ID;
                Account = userInfo.Account;
                Name = userInfo.Name;
                ExtendID = userInfo.ExtendID;
                IsValid = userInfo.IsValid;
                IsValidEnabled = !notEditList.Any(p => p == userInfo.Account);
                // A user whose role code equals the lowercased name of RoleEnum.专家 cannot assign
                // 系统管理员.
                if (_usermanager?.CurrentUser.RoleCode == RoleEnum.专家.ToString().ToLower())
                {
                    RoleNames.Remove(RoleEnum.系统管理员);
                }

                if (!string.IsNullOrEmpty(userInfo.RoleCode))
                {
                    // Matches the role code to an enum member by name, ignoring case. When nothing
                    // matches, SelectedRole keeps whatever value it already had.
                    foreach (RoleEnum role in Enum.GetValues(typeof(RoleEnum)))
                    {
                        if (userInfo.RoleCode.ToLower() == role.ToString().ToLower())
                        {
                            SelectedRole = role;
                            break;
                        }
                    }
                }

                ImagePath = userInfo.ImagePath;
                ImageSouce = userInfo.ImageString;
                IEnumerable<Institution> institutions = await _institutionService.QueryAsync();
                Institutions = new ObservableCollection<Institution>(institutions);
                if (this.SelectedInstitution == null)
                {
                    this.SelectedInstitution = new ObservableCollection<Institution>();
                }

                if (!string.IsNullOrEmpty(userInfo.InstitutionId))
                {
                    // InstitutionId is a comma list. For "3,,7", the empty middle item is skipped,
                    // and any id missing from the queried institutions is dropped without notice.
                    string[] idarray = userInfo.InstitutionId.Split(',');
                    for (int i = 0; i < idarray.Length; i++)
                    {
                        string item = idarray[i];
                        if (!string.IsNullOrEmpty(item))
                        {
                            Institution newitem = Institutions.FirstOrDefault(institution => institution.InstitutionId == item);
                            if (newitem != null)
                            {
                                this.SelectedInstitution.Add(newitem);
                                RaisePropertyChanged(nameof(SelectedInstitution));
                            }
                        }
                    }
                }

                // Taken last so every value loaded above becomes the baseline, and a freshly
                // opened popup is not dirty.
                ResetObservableFields();
            }
        }

        private bool IsObservableFieldChanged(string key, object value)
        {
            if (_observedFields.ContainsKey(key))
            {
                // Null and empty string count as equal. A baseline of null for ExtendID against a
                // current "" gives false, so that field is unchanged.
                return !object.Equals(_observedFields[key] ?? string.Empty, value ?? string.Empty);
            }

            return false;
        }

        /// <summary>
        /// Clear before Add is required, because Add throws on a key that already exists when a
        /// second snapshot is taken.
        /// </summary>
        private void ResetObservableFields()
        {
            _observedFields.Clear();
            _observedFields.Add("Name", Name);
            _observedFields.Add("ExtendID", ExtendID);
            _observedFields.Add("SelectedRole", SelectedRole);
            _observedFields.Add("ImageSouce", ImageSouce);
            _observedFields.Add("SelectedInstitution", SelectedInstitution);
            _observedFields.Add("IsValid", IsValid);
        }

        public bool OnEditCanExecute()
        {
            return IsDirty;
        }

        private void Edit()
        {
            // Only Name is required before saving. A blank or whitespace name stops the edit with
            // a warning.
            if (string.IsNullOrWhiteSpace(Name))
            {
                ShowNotification(NotificationType.Warning, "用户信息填写不完整");
                return;
            }

            // The save runs off the UI thread, so any view changes below go through
            // ExecuteOnUIThread.
            Task.Run(async () =>
            {
                string institutionIds = string.Empty;
                if (SelectedInstitution.Any())
                {
                    // Joins the selected institution ids, for example ids 3 and 7 become "3,7".
                    // The user record gets an empty string when nothing is selected.
                    institutionIds = string.Join(",", SelectedInstitution.Select(s => s.InstitutionId));
                }
                var result = (bool)await _userManagementService.EditAsync(new UserViewModel
                {
                    ID = ID,
                    Name = Name,
                    ExtendID = ExtendID,
                    UpdateTime = DateTime.Now.ToString(),
                    RoleCode = SelectedRole.ToString().ToLower(),
                    ImageString = ImageSouce,
                    ImagePath = imagePath,
                    InstitutionId = institutionIds,
                    IsValid = IsValid
                });
                if (string.IsNullOrEmpty(institutionIds))
                {
                    // The bind call is given "none" instead of an empty list. The user record
                    // saved above still holds the empty string.
                    institutionIds = "none";
                }

                int status = await _institutionUserService.BindAsync(institutionIds, ID.ToString());
                // A negative bind status turns the whole edit into a failure, even when EditAsync
                // succeeded. That failure shows in both the audit log and the message to the user.
                if (status >= 0)
                {
                    _log.Info("用户机构绑定成功");
                }
                else
                {
                    _log.Info("用户修改失败");
                    result = false;
                }

                // Logged before the UI is updated, so the audit entry is written whatever the
                // later UI path does.
                await _userManager.CreateAuditLog(new Telvevan.Core.Data.AuditLog { Place = "用户管理", Operate = "编辑用户" + ",用户账号:" + Account + ",显示名称:" + Name, Result = result ? "成功" : "失败" });
                ExecuteOnUIThread(() =>
                {
                    if (result == null)
                    {
                        ShowMessage("修改失败");
                        return;
                    }

                    if (result)
                    {
                        ShowMessage("修改成功");
                        // SetInstitutionUser is started here so it reads SelectedInstitution
                        // before the fields below are cleared.
                        Task setInstitutionTask = SetInstitutionUser();

                        // Clears the form so a reused popup does not show this user. SelectedRole
                        // falls back to RoleEnum.访客.
                        this.Account = null;
                        this.ExtendID = null;
                        this.Name = null;
                        this.IsValid = false;
                        this.SelectedRole = RoleEnum.访客;
                        this.ImageSouce = null;
                        this.SelectedInstitution = null;
                        this.Institutions = null;
                        // Closing with true reports a successful edit to whoever opened the popup.
                        this.ViewContainer?.Close(true);
                    }
                    else
                    {
                        ShowMessage("修改失败");
                        return;
                    }
                }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                ResetObservableFields();
            });
        }

        /// <summary>
        /// Builds TargetDevices from the selected institutions and saves it. For each institution
        /// it queries by item1.ID and takes the first device only. With serials "A1" and "B2" the
        /// builder holds "A1,B2,", and the trailing comma is trimmed to "A1,B2".
        /// </summary>
        private async Task SetInstitutionUser()
        {
            StringBuilder deviceStr = new StringBuilder();
            if (this.SelectedInstitution != null)
            {
                foreach (Institution item1 in this.SelectedInstitution)
                {
                    InstitutionDevice device = (await _institutionService.GetByInstitutionId(item1.ID.ToString())).FirstOrDefault();
                    if (device != null)
                    {
                        deviceStr.Append(device.SerialNumber);
                        deviceStr.Append(",");
                    }
                }

                // The trim only runs when the builder holds more than one character. An empty
                // builder is left as is, so no institutions with devices gives "".
                if (deviceStr.Length > 1)
                {
                    deviceStr.Remove(deviceStr.Length - 1, 1);
                }

                TargetDevices = deviceStr.ToString();
            }
            else
            {
                TargetDevices = "";
            }

            // Copies the cloned configuration, including the new TargetDevices, into the live
            // configuration before saving it.
            _configuration.ApplyChanges(_copyConfig);
            _configuration.Save();
        }

        /// <summary>
        /// Backed by the "TargetDevices" key of the cloned configuration, not by a field.
        /// </summary>
        public string TargetDevices
        {
            get { return _copyConfig.GetValue<string>("TargetDevices"); }
            set { _copyConfig.SetValue<string>("TargetDevices", value); }
        }

        private void Init()
        {
            GetRoles();
        }

        private void GetRoles()
        {
            // Lists every RoleEnum member. The null check returns early and leaves RoleNames
            // unchanged when no list is produced.
            ObservableCollection<RoleEnum> roles = Enum.GetValues(typeof(RoleEnum))?.OfType<RoleEnum>()?.ToObservableCollection();
            if (roles == null)
            {
                return;
            }

            RoleNames = roles;
            // 访客 is never offered as a choice.
            RoleNames.Remove(RoleEnum.访客);
        }

        private void Cancel()
        {
            // Closes with false and keeps the form values. Unlike a successful edit, nothing is
            // cleared here.
            this.ViewContainer?.Close(false);
        }

        private void ImportImage()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "图像文件|*.jpg;*.png;*.jpeg;*.bmp;*.gif|所有文件|*.*";
            // Only a dialog confirmed with OK goes on. A path that no longer exists shows a
            // message instead of reading the file.
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (File.Exists(openFileDialog.FileName))
                {
                    using (FileStream fs = File.OpenRead(openFileDialog.FileName))
                    {
                        byte[] bytes;
                        try
                        {
                            // Compression failures are shown to the user and end the import, with
                            // the stream closed by the using block.
                            bytes = Telvevan.FSConnect.UserManagement.Common.ImageHelper.CompressionImage(fs, 10);
                        }
                        catch (Exception ex)
                        {
                            ShowErrorMessage(ex);
                            return;
                        }
                        fs.Close();
                        // Setting ImageSouce marks the form dirty, so a new image alone is enough
                        // to count as an edit.
                        ImageSouce = Convert.ToBase64String(bytes);
                        imagePath = openFileDialog.FileName;
                    }
                }
                else
                {
                    this.ShowMessage("签名图片路径不存在" + openFileDialog.FileName);
                }
            }
        }
    }
}

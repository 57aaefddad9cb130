/*
 * Drives the user list screen, which loads users off the UI thread and publishes them through the
 * dispatcher. It then decides, row by row, which rows may be deleted or have their password reset.
 * Commands that act on a row open modal child windows, and each window is built lazily once. The
 * edit, reset and create windows call back into Refresh, which reloads the list only when the
 * window closed with a true result. The create button stays disabled from the moment its window
 * opens until its callback runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Telvevan.Core;
using Telvevan.Core.Presentation;
using Telvevan.FSConnect.UserManagement.DBContexts;
using Telvevan.FibroViewLite.Client;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Telvevan.Data;
using Telerik.Windows.Data;
using Telvevan.FSConnect.Localization;
using System.Windows;
using Telvevan.FSConnect.UserManagement.Services;
using Telvevan.Core.Acl;
using Telvevan.FSConnect.UserManagement.View;
using System.Windows.Input;
using System.Windows.Threading;

namespace Telvevan.FSConnect.UserManagement.ViewModel
{
    public class UserManagementViewModel : Core.Presentation.ViewModelBase
    {
        private bool isResetButtonEnabled;
        /// <summary>
        /// CreateCommand reads this value through OnCanExecuted, so raising CanExecuteChanged here
        /// is what greys out or re-enables the create button.
        /// </summary>
        public bool IsCreateButtonEnabled
        {
            get { return isCreateButtonEnabled; }
            set { isCreateButtonEnabled = value; RaisePropertyChanged("IsCreateButtonEnabled"); CreateCommand?.RaiseCanExecuteChanged(); }
        }
        public bool IsResetButtonEnabled
        {
            get { return isResetButtonEnabled; }
            set { isResetButtonEnabled = value; RaisePropertyChanged("IsResetButtonEnabled"); }
        }
        private UserViewModel _selectedUser;
        public UserViewModel SelectedUser
        {
            get { return _selectedUser; }
            set { _selectedUser = value; RaisePropertyChanged("SelectedUser"); }
        }
        private ObservableCollection<UserViewModel> userInfos;
        public ObservableCollection<UserViewModel> UserInfos
        {
            get => userInfos;
            set { userInfos = value; RaisePropertyChanged("UserInfos"); }
        }
        private bool isCreateButtonEnabled = true;
        private double pageSize;
        /// <summary>
        /// This is a double that mirrors SelectedPageSize. The SelectedPageSize setter writes it,
        /// for example PageSize3 gives 30.
        /// </summary>
        public double PageSize
        {
            get { return pageSize; }
            set
            {
                pageSize = value;
                RaisePropertyChanged("PageSize");
            }
        }

        private IEnumerable<EnumMemberViewModel> _availablePageSizes;

        public IEnumerable<EnumMemberViewModel> AvailablePageSizes
        {
            // Built on the first read from the PageSizeEnums members and cached, so later reads
            // return the same sequence.
            get { return this._availablePageSizes ?? (this._availablePageSizes = EnumDataSource.FromType<PageSizeEnums>()); }
        }
        public RelayCommand<UserViewModel> ViewUserCommand { get; set; }
        public RelayCommand<UserViewModel> EditUserCommand { get; set; }
        public RelayCommand<UserViewModel> DeleteCommand { get; set; }
        public RelayCommand<UserViewModel> ResetPasswordCommand { get; set; }
        public RelayCommand CreateCommand { get; set; }
        public RelayCommand  RefreshCommand { get; set; }
        public PageSizeEnums _selectedPageSize;

        /// <summary>
        /// Setting SelectedPageSize here makes PageSize start at 10. UserInfos starts empty, so
        /// bindings have a collection before OnViewLoaded fills it.
        /// </summary>
        public UserManagementViewModel(IServiceContainer container) : base(container)
        {
            _container = container;
            _userManager = _container.Resolve<IUserManager>();
            _userManagementService = _container.Resolve<IUserManagementService>();
            _aclManager = _container.Resolve<Core.Acl.IAclManager>();
            SelectedPageSize = PageSizeEnums.PageSize1;
            UserInfos = new ObservableCollection<UserViewModel>();
            ViewUserCommand = new RelayCommand<UserViewModel>((UserViewModel u) => { ViewUser(u); });
            EditUserCommand = new RelayCommand<UserViewModel>((UserViewModel u) => { EditUser(u); });
            DeleteCommand = new RelayCommand<UserViewModel>((UserViewModel v) => { Delete(v); });
            ResetPasswordCommand = new RelayCommand<UserViewModel>((u) => ResetPassword(u));
            // OnCanExecuted is the guard, so the create button follows IsCreateButtonEnabled.
            CreateCommand = new RelayCommand(Create, OnCanExecuted);
            RefreshCommand = new RelayCommand(Refresh);
        }

        private bool OnCanExecuted()
        {
            return IsCreateButtonEnabled;
        }

        public PageSizeEnums SelectedPageSize
        {
            get
            {
                return this._selectedPageSize;
            }
            set
            {
                this._selectedPageSize = value;
                // The enum values are the page sizes themselves, so the cast gives the row count
                // directly, for example PageSize5 gives 50.
                this.PageSize = (int)this.SelectedPageSize;
                this.OnPropertyChanged("SelectedPageSize");
            }
        }



        private readonly IUserManager _userManager;
        private readonly IUserManagementService _userManagementService;
        private readonly IAclManager _aclManager;
        /// <summary>
        /// Each member's numeric value is the number of rows per page. The attribute supplies the
        /// localized label shown by AvailablePageSizes.
        /// </summary>
        public enum PageSizeEnums
        {
            [LocalizedDescription("PageSizeEnums_Size10", typeof(Resources))]
            PageSize1 = 10,
            [LocalizedDescription("PageSizeEnums_Size20", typeof(Resources))]
            PageSize2 = 20,
            [LocalizedDescription("PageSizeEnums_Size30", typeof(Resources))]
            PageSize3 = 30,
            [LocalizedDescription("PageSizeEnums_Size40", typeof(Resources))]
            PageSize4 = 40,
            [LocalizedDescription("PageSizeEnums_Size50", typeof(Resources))]
            PageSize5 = 50,
        }

        private ChildWindowCommand _openViewUserCommand;
        public ICommand OpenViewUserCommand
        {
            get
            {
                // Created once on first use and reused afterwards. The view window has no
                // Callback, so closing it never reloads the list.
                if (_openViewUserCommand == null)
                {
                    _openViewUserCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions()
                    {
                        View = "ViewUserView",
                        Size = new Size(600, 600),
                        OpenModal = true,
                        CanClose = true,
                    }));
                }

                return _openViewUserCommand;
            }
        }

        private ChildWindowCommand _openEditUserCommand;
        public ICommand OpenEditUserCommand
        {
            get
            {
                if (_openEditUserCommand == null)
                {
                    _openEditUserCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions()
                    {
                        View = "EditUserView",
                        Size = new Size(600, 600),
                        OpenModal = true,
                        CanClose = true,
                        Callback = EditUserCallback
                    }));
                }

                return _openEditUserCommand;
            }
        }
        private ChildWindowCommand _openResetPasswordCommand;
        public ICommand OpenResetPasswordCommand
        {
            get
            {
                if (_openResetPasswordCommand == null)
                {
                    _openResetPasswordCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions()
                    {
                        View = "ResetPasswordView",
                        Size = new Size(600, 600),
                        OpenModal = true,
                        CanClose = true,
                        Callback = ResetUserCallback
                    }));
                }

                return _openResetPasswordCommand;
            }
        }

        private ChildWindowCommand _openCreateCommand;
        public ICommand OpenCreateCommand
        {
            get
            {
                if (_openCreateCommand == null)
                {
                    _openCreateCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions()
                    {
                        View = "CreateUserView",
                        Size = new Size(600, 600),
                        OpenModal = true,
                        CanClose = true,
                        Callback = CreateUserCallBack
                    }));
                }

                return _openCreateCommand;
            }
        }

        /// <summary>
        /// Re-enables the create button whatever the window returned, including a cancel. The list
        /// is reloaded only on a true result.
        /// </summary>
        private void CreateUserCallBack(ChildWindowResult result)
        {
            IsCreateButtonEnabled = true;
            Refresh(result);
        }

        private void EditUserCallback(ChildWindowResult result)
        {
            Refresh(result);
        }

        /// <summary>
        /// A null result or a non-true Result leaves the list untouched. On true, the list is
        /// cleared and reloaded on the dispatcher at ApplicationIdle priority.
        /// </summary>
        private void Refresh(ChildWindowResult result)
        {
            if (result != null && result.Result == true)
            {
                ExecuteOnUIThread(() =>
                {
                    this.UserInfos = null;
                    this.GetAllUser();
                }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        private void ResetUserCallback(ChildWindowResult result)
        {
            Refresh(result);
        }

        /// <summary>
        /// Nothing happens unless the user confirms with OK. The delete call, the audit log and the
        /// reload then run on a worker task.
        /// </summary>
        private void Delete(UserViewModel userViewModel)
        {
            if (CustomMessageBox.Show("是否删除此用户？", "删除用户确认", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                Task.Run(async () =>
                {
                    // The service result is an object that the code treats as a bool through
                    // dynamic. The audit entry records success only when it is non-null and true.
                    var deleteResult = await _userManagementService.DeleteAsync(userViewModel.ID.ToString());
                    //记录日志
                    await _userManager.CreateAuditLog(new Core.Data.AuditLog { Place = Resources.ManagementOfUsers, Operate = Resources.AuditLog_DeleteUser_Operate + ":" + userViewModel.Account + "," + Resources.DisplayName + ":" + userViewModel.Name, Result = deleteResult != null && (bool)(dynamic)deleteResult ? Resources.AuditLog_DeleteUser_SuccessResult : Resources.AuditLog_Faile });
                    // A null or false result adds no message and no reload. The log entry above
                    // has already recorded the failure.
                    if (deleteResult != null)
                    {
                        if ((dynamic)deleteResult)
                        {
                            ExecuteOnUIThread(() =>
                            {
                                ShowMessage(Resources.UserManagementViewModel_DeleteSuccess);
                            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                            GetAllUser();
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Used by RefreshCommand. Unlike the callback overload it reloads unconditionally.
        /// </summary>
        private void Refresh()
        {
            this.UserInfos = null;
            this.GetAllUser();
        }

        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            GetAllUser();
        }

        /// <summary>
        /// Loads all users off the UI thread and publishes them on the dispatcher. The try/catch
        /// only covers starting the task; the continuation shows exceptions inside it.
        /// </summary>
        private void GetAllUser()
        {
            try
            {
                Task.Run(async () =>
                {
                    // The busy flag is set through the dispatcher because this code runs on a
                    // worker thread.
                    ExecuteOnUIThread(() =>
                    {
                        IsBusy = true;
                    }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    var users = await _userManagementService.GetAllUsersAsync();
                    // A null user list ends the load with the previous UserInfos kept as they
                    // were, and only clears the busy flag.
                    if (users == null)
                    {
                        ExecuteOnUIThread(() =>
                        {
                            IsBusy = false;
                        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                        return;
                    }
                    else
                    {
                        ExecuteOnUIThread(() =>
                        {
                            // The collection is rebuilt and the rows adjusted inside one UI-thread
                            // action, so the view never shows rows before their permissions are
                            // set.
                            UserInfos = new ObservableCollection<UserViewModel>(users);
                            // These accounts cannot be deleted: "admin", "user" and the signed-in
                            // user.
                            List<string> names = new List<string> { "admin", "user", _userManager.CurrentUser.UserName };
                            for (int i = 0; i < UserInfos.Count; i++)
                            {
                                // The signed-in user's own row is skipped here. When the signed-in
                                // user is an Administrator, every other Administrator row loses
                                // password reset, with the comparison ignoring case.
                                if (UserInfos[i].Account != _userManager.CurrentUser.UserName)
                                {
                                    if (_userManager.CurrentUser?.RoleCode?.ToLower() == RoleEnum.Administrator.ToString().ToLower())
                                    {
                                        if (UserInfos[i].RoleCode?.ToLower() == RoleEnum.Administrator.ToString().ToLower())
                                        {
                                            UserInfos[i].IsCanExectedReset = false;
                                        }
                                    };
                                }
                                // This check runs for every row, including the signed-in user's
                                // own row.
                                if (names.Any(p => p == UserInfos[i].Account))
                                {
                                    UserInfos[i].IsCanExecutedDelete = false;
                                }
                            }
                            // Users whose role is not "service" do not see a row whose role is
                            // exactly "service". Only the first such row is removed. When there is
                            // none, Remove receives null and nothing changes.
                            if (_userManager.CurrentUser.RoleCode.ToLower() != "service")
                            {
                                UserInfos.Remove(UserInfos.Where(u => u.RoleCode == "service").FirstOrDefault());
                            }
                            IsBusy = false;
                        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    }


                }).ContinueWith(t =>
                {
                    // A fault anywhere in the load clears the busy flag and shows the innermost
                    // exception's message.
                    if (t.IsFaulted)
                    {
                        ExecuteOnUIThread(() =>
                        {
                            IsBusy = false;
                            ShowMessage(t.Exception.GetBaseException().Message);
                        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    }
                });
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message);
            }
            finally
            {
                ExecuteOnUIThread(() =>
                {
                    IsBusy = false;
                }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// 查看
        /// </summary>
        /// <param name="u"></param>
        private void ViewUser(UserViewModel u)
        {
            // A null row is ignored. Otherwise the row is the parameter of the view window
            // command.
            if (u == null)
            {
                return;
            }
            //打开查看用户对话框
            OpenViewUserCommand.Execute(u);
        }

        private void EditUser(UserViewModel u)
        {
            if (u == null)
            {
                return;
            }
            //打开编辑用户对话框
            OpenEditUserCommand.Execute(u);
        }

        private void ResetPassword(UserViewModel u)
        {
            if (u == null)    
            {
                return;
            }
            // The selected row is passed to the reset window. ResetUserCallback reloads the list
            // when that window returns true.
            OpenResetPasswordCommand?.Execute(u);
        }

        /// <summary>
        /// The button is disabled before the window opens, so a second click cannot open another
        /// create window until CreateUserCallBack runs.
        /// </summary>
        private void Create()
        {
            IsCreateButtonEnabled = false;
            OpenCreateCommand?.Execute(null);
        }
    }

}

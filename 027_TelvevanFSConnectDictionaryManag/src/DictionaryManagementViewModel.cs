/*
 * View model for a screen that manages dictionaries and their items through remote services. It
 * loads every dictionary when the view loads, the service connects or the view becomes active, and
 * loads the selected dictionary's items whenever the selection changes. Each insert, update and
 * delete checks IsBusy first, calls the service, writes an audit entry and then shows a
 * notification. Successful item inserts and updates, and dictionary updates, call
 * RefreshDictionary, which swaps in a fresh copy and reselects it so the items reload. Items whose
 * DictionaryID is 4 also create or update a user account, and their values are masked in audit
 * text.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.ExpertInstitution.Client;
using Telvevan.FSConnect.Localization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Data;

namespace Telvevan.FSConnect.DictionaryManagement
{
    public class DictionaryManagementViewModel : ViewModelBase
    {
        private Dictionary _selectedDictionary;
        private List<DictionaryItem> _items;
        private IDictionaryService _dictService;
        private IDictionaryItemService _dictItemService;
        private IUserManager _userManager;
        private IInstitutionService _institutionService;
        private IUserManagementService _userService;

        private ObservableCollection<Dictionary> _dictionaries;
        private bool _isHorizontalView;
        private IEnumerable<EnumMemberViewModel> _dictItemValueTypes;
        #region Constructor
        /// <summary>
        /// No container is given, so every service field stays null in an instance built this way.
        /// </summary>
        internal DictionaryManagementViewModel() : base(null) { }

        /// <summary>
        /// Resolves each service once; every later call goes through these fields.
        /// </summary>
        public DictionaryManagementViewModel(IServiceContainer container) : base(container)
        {
            _dictService = container.Resolve<IDictionaryService>();
            _dictItemService = container.Resolve<IDictionaryItemService>();
            _userManager = container.Resolve<IUserManager>();
            _institutionService = container.Resolve<IInstitutionService>();
            _userService = container.Resolve<IUserManagementService>();
        }

        
        #endregion
        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            if (IsConnected)
            {
                // Load is async void, so the started task ends at Load's first await; Load catches
                // and reports its own errors.
                Task.Factory.StartNew(Load);
            }
        }

        protected override void OnServiceConnected(object sender, EventArgs e)
        {
            base.OnServiceConnected(sender, e);
            // Unlike the other triggers this skips the IsConnected check, since the connection has
            // just been made.
            Task.Factory.StartNew(Load);
        }

        /// <summary>
        /// Reloads on each activation while connected, so changes made elsewhere appear when the
        /// user returns to the view.
        /// </summary>
        protected override void OnActiveChanged(bool isActive)
        {
            base.OnActiveChanged(isActive);
            if (isActive && IsConnected)
            {
                Task.Factory.StartNew(Load);
            }
        }

        public ObservableCollection<Dictionary> Dictionaries
        {
            get { return _dictionaries; }
            set
            {
                if (_dictionaries != value)
                {
                    _dictionaries = value;
                    RaisePropertyChanged("Dictionaries");
                }
            }
        }

        public Dictionary SelectedDictionary
        {
            get { return _selectedDictionary; }
            // Setting null or a dictionary with ID 0 still starts LoadItems, which then clears
            // Items instead of fetching.
            set
            {
                if (_selectedDictionary != value)
                {
                    _selectedDictionary = value;
                    RaisePropertyChanged("SelectedDictionary");
                    // IsItemsViewEnabled depends on the selection, so bindings on it must be told
                    // to re-read.
                    RaisePropertyChanged("IsItemsViewEnabled");
                    Task.Factory.StartNew(LoadItems);
                }
            }
        }

        public List<DictionaryItem> Items
        {
            get { return _items; }
            set
            {
                if (_items != value)
                {
                    _items = value;
                    RaisePropertyChanged("Items");
                }
            }
        }

        public bool IsItemsViewEnabled
        {
            // True only when a dictionary is selected and no operation is running.
            get
            {
                return SelectedDictionary != null && !IsBusy;                
            }
        }

        public bool IsHorizontalView
        {
            get
            {
                return _isHorizontalView;
            }
            set
            {
                if(_isHorizontalView!=value)
                {
                    _isHorizontalView = value;
                    RaisePropertyChanged("IsHorizontalView");
                }
            }
        }

        public IEnumerable<EnumMemberViewModel> DictItemValueTypes
        {
            get
            {
                // Built once and cached; enum members whose integer value is zero or negative are
                // left out.
                return _dictItemValueTypes ?? (_dictItemValueTypes = EnumDataSource.FromType<ValueTypeEnum>().Where(e => (int)e.Value > 0));
            }
        }
        
        private async void Load()
        {
            // A load asked for while another operation runs is dropped, not queued; the next
            // activation or connection tries again.
            if (IsBusy)
            {
                return;
            }
            try
            {
                IsBusy = true;
                var dictionaries = await _dictService.GetAll(true);
                // Replaces the whole collection instead of editing it, so the grid rebinds to the
                // new list.
                Dictionaries = new ObservableCollection<Dictionary>(dictionaries);
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Unlike Load this does not check IsBusy; it runs after every selection change, even while
        /// another operation holds the flag.
        /// </summary>
        private async void LoadItems()
        {
            try
            {
                IsBusy = true;
                // With no selection, the null-conditional comparison is false and the else branch
                // clears the list; an ID of 0 takes that branch too.
                if (SelectedDictionary?.ID > 0)
                {
                    var dict = await _dictService.GetById(SelectedDictionary.ID.ToString());
                    // The items come from a fresh GetById call, not from the Dictionary object in
                    // the list, so they reflect what the service has stored.
                    Items = dict?.Items;
                }
                else
                    Items?.Clear();
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        internal async Task<bool> InsertDictionary(Dictionary dict)
        {
            if (IsBusy)
            {
                return false;
            }

            bool isInserted = false;
            try
            {
                IsBusy = true;
                // The position is taken before Create because Create returns a new object; that
                // object then replaces the original row at the same index.
                var i = Dictionaries.IndexOf(dict);
                dict = await _dictService.Create(dict);
                isInserted = true;
                // The audit result is success only when the returned dictionary has an ID above 0.
                await _userManager.CreateAuditLog(new AuditLog {Place="数据字典管理",Operate= "新增字典记录,字典名称:"+dict.Name+",显示名称:"+dict.DisplayName,Result= dict != null && dict.ID>0 ? "成功":"失败" });
                // If the passed dictionary is not in the list (index -1), the list is left as it
                // is.
                if (i >= 0)
                {
                    Dictionaries[i] =dict;
                }
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
            finally
            {
                IsBusy = false;
            }

            // Runs after the finally block, so IsBusy is already false when the notification
            // shows.
            if (isInserted)
            {
                ShowNotification(NotificationType.Success, Resources.MainWindow_TabHeader_DictionaryManagement, Resources.Label_Dictionary + "[" + dict.DisplayName + "]" + Resources.Label_Created + ".");
            }
            return isInserted;

        }

        internal async Task<bool> DeleteDictionary(Dictionary dict)
        {
            if (IsBusy)
            {
                return false;
            }

            bool isDeleted = false;
            try
            {
                IsBusy = true;
                // The dialog is shown while IsBusy is true, so other operations are refused until
                // the user answers.
                var mdr =ShowOkCancelDialog(Resources.Label_Dictionary + "[" + dict.DisplayName + "]"  +Resources.Label_DelectDictionarywarn, Resources.Label_Delete + Resources.Label_Dictionary, MessageBoxImage.Warning);
                // On Cancel nothing is deleted, no audit entry is written and the method returns
                // false.
                if (mdr== MessageDialogResult.OK)
                {
                    isDeleted = await _dictService.Delete(dict.ID.ToString());
                    await _userManager.CreateAuditLog(new AuditLog { Place = "数据字典管理", Operate = "删除字典记录,字典名称:" + dict.Name + ",显示名称:" + dict.DisplayName, Result = isDeleted == true ? "成功" : "失败" });
                }
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
            finally
            {
                IsBusy = false;
            }
            if (isDeleted)
            {
                // The items shown belonged to the deleted dictionary, so they are cleared.
                Items.Clear();
                ShowNotification(NotificationType.Success, Resources.MainWindow_TabHeader_DictionaryManagement, Resources.Label_Dictionary + "[" + dict.DisplayName + "]" + Resources.Label_AndAll + Resources.Label_DictionaryItem + Resources.Label_Deleted + ".");
            }
            return isDeleted;
        }

        internal async Task<bool> UpdateDictionary(Dictionary dict)
        {
            if (IsBusy)
            {
                return false;
            }
            bool isUpdated = false;
            try
            {
                IsBusy = true;
                isUpdated = await _dictService.Update(dict);
                // The audit entry is written whether the update succeeded or not, with the result
                // text chosen from isUpdated.
                await _userManager.CreateAuditLog(new AuditLog { Place = "数据字典管理", Operate = "编辑字典记录,字典名称:" + dict.Name + ",显示名称:" + dict.DisplayName, Result = isUpdated == true ? "成功" : "失败" });
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
            finally
            {
                IsBusy = false;
            }

            if (isUpdated)
            {
                // RefreshDictionary is async void and not awaited, so the notification can appear
                // before the refreshed copy arrives.
                RefreshDictionary(dict.ID);// refresh dict                
                ShowNotification(NotificationType.Success, Resources.MainWindow_TabHeader_DictionaryManagement, Resources.Label_Dictionary + "[" + dict.DisplayName + "]" + Resources.Label_Updated + ".");
            }
            return isUpdated;
        }

        /// <summary>
        /// Fetches the dictionary again and puts it in place of the list entry with the same ID.
        /// IDs of 0 or below are ignored. An exception, including SingleOrDefault finding two
        /// entries with one ID, is swallowed, and the finally block always clears IsBusy.
        /// </summary>
        private async void RefreshDictionary(int id)
        {
            try
            {
                if (id > 0)
                {
                    IsBusy = true;
                    var dict = await _dictService.GetById(id.ToString());
                    var vdict = Dictionaries.SingleOrDefault(d => d.ID == id);
                    if (vdict != null)
                    {
                        var index = Dictionaries.IndexOf(vdict);
                        if (index >= 0)
                        {
                            Dictionaries[index] = dict;
                            // The SelectedDictionary setter raises IsItemsViewEnabled, which reads
                            // IsBusy, so IsBusy must already be false to leave the items view
                            // enabled.
                            IsBusy = false;//make sure refresh datagrid
                            // The fetched object is a new reference, so the setter's inequality
                            // check passes and LoadItems reloads the items.
                            SelectedDictionary = dict;
                        }
                    }
                }
            }
            catch
            { }
            finally
            {
                IsBusy = false;
            }
        }

        internal async Task<bool> InsertDictionaryItem(DictionaryItem dictItem)
        {
            if (IsBusy)
            {
                return false;
            }

            bool isInserted = false;
            // Checked after the busy test and before any service call, so an empty Key never
            // reaches the service or the audit log.
            if (string.IsNullOrEmpty(dictItem.Key))
            {
                ShowNotification(NotificationType.Warning, "Key不能为空！", null);
                return false;
            }
            try
            {
                IsBusy = true;

                dictItem = await _dictItemService.Create(dictItem);
                // Runs after the item is created and before the audit entry; it only acts when the
                // item's DictionaryID is 4.
                await CreateUserByDicItem(dictItem);
                await _userManager.CreateAuditLog(new AuditLog { Place = "数据字典管理", Operate = "新增字典项记录,字典项:" + dictItem.Key + ",字典项值:" + GetAuditValue(dictItem), Result = dictItem != null && dictItem.ID >=0 ? "成功" : "失败" });
                isInserted = true;
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
            finally
            {
                IsBusy = false;
            }

            if (isInserted)
            {                
                // Uses the item's DictionaryID, so the parent dictionary is refetched and
                // reselected, which reloads the items grid.
                RefreshDictionary(dictItem.DictionaryID);
                ShowNotification(NotificationType.Success, Resources.MainWindow_TabHeader_DictionaryManagement, Resources.Label_DictionaryItem + "[" + dictItem.DisplayValue + "]" + Resources.Label_Created + ".");
            }
            return isInserted;
        }

        /// <summary>
        /// Hides the value of items in dictionary 4. For example, an item there with Value "abc"
        /// gives "******", an item in dictionary 2 gives its own Value, and a null item gives null.
        /// </summary>
        private static string GetAuditValue(DictionaryItem dictItem)
        {
            return dictItem != null && 4.Equals(dictItem.DictionaryID) ? "******" : dictItem?.Value;
        }

        /// <summary>
        /// Builds a user from the item: Key becomes the account, DisplayValue the name and Value
        /// all three password fields, with role "operator". Nothing is created unless the
        /// institution query returns at least one entry.
        /// </summary>
        private async Task CreateUserByDicItem(DictionaryItem dictItem)
        {
            if (dictItem !=null && 4.Equals(dictItem.DictionaryID))
            {
                UserViewModel userViewModel = new UserViewModel();                                
                var insts = await _institutionService.QueryAsync();                
                if (insts!=null && insts.Any())
                {
                    userViewModel.Institution = new List<Core.Institution>(insts);                    
                    // With exactly one institution its ID is assigned; with two or more,
                    // InstitutionId stays null.
                    userViewModel.InstitutionId = 1.Equals(insts.Count()) ? insts.First().InstitutionId : null;
                    userViewModel.Account = dictItem.Key;
                    userViewModel.Name = dictItem.DisplayValue;
                    userViewModel.Password = dictItem.Value;
                    userViewModel.Password2 = dictItem.Value;
                    userViewModel.ComfirmPassword = dictItem.Value;
                    userViewModel.RoleCode = "operator";
                    userViewModel.ExtendID = dictItem.ExternalID;
                    userViewModel.CreateTime = DateTime.UtcNow.ToLongDateString();
                    userViewModel.UpdateTime = DateTime.UtcNow.ToLongDateString();                    
                    userViewModel.IsValid = true;
                    var isSuccess = await _userService.CreateUserAsync(userViewModel);
                    // The result is tested as a boxed bool; any other result, or false, only skips
                    // the log line.
                    if (isSuccess is bool && (bool)isSuccess)
                    {
                        _log.Info("Create user by user dictionary items successfully.");
                    }
                }
            }
        }

        /// <summary>
        /// Finds the existing user whose account equals the item's Key. It copies that user's
        /// stored fields, including the password, and takes only Name and ExtendID from the item,
        /// so a changed item Value leaves the password as it was. If no such user exists, nothing
        /// happens.
        /// </summary>
        private async Task UpdateUserByDictionaryItem(DictionaryItem dictItem)
        {
            if (dictItem != null && 4.Equals(dictItem.DictionaryID))
            {
                UserViewModel userViewModel = new UserViewModel();
                if (!string.IsNullOrEmpty(dictItem?.Key))
                {
                    var user = await _userService.GetUserByAccount(dictItem.Key);
                    if (user != null)
                    {
                        userViewModel.ID = user.ID;
                        userViewModel.Password = user.Password;
                        userViewModel.Account = user.Account;
                        userViewModel.ImagePath = user.ImagePath;
                        userViewModel.CreateTime = user.CreateTime.ToString();
                        userViewModel.UpdateTime = DateTime.UtcNow.ToString();
                        userViewModel.IsValid = user.IsValid;
                        userViewModel.Institution = user.Institution;
                        userViewModel.InstitutionId = user.InstitutionId;
                        userViewModel.RoleCode = user.RoleCode;
                        userViewModel.Name = dictItem.DisplayValue;
                        userViewModel.ExtendID = dictItem.ExternalID;

                        var updateUser = await _userService.EditAsync(userViewModel);
                        if (updateUser is true)
                        {
                            _log.Info("[UpdateUserByDictionaryItem] success. ");
                        }
                        else
                        {
                            _log.Info("[UpdateUserByDictionaryItem] fail. ");
                        }
                    }
                }
            }  
        }

        internal async Task<bool> DeleteDictionaryItem(DictionaryItem dictItem)
        {
            if (IsBusy)
            {
                return false;
            }

            bool isDeleted = false;
            try
            {
                IsBusy = true;
                // As with dictionaries, the confirmation is shown while IsBusy blocks other
                // operations; Cancel returns false without an audit entry.
                var mdr = ShowOkCancelDialog(Resources.Label_DeleteWarn + Resources.Label_DictionaryItem + "[" + dictItem.DisplayValue + "]?", Resources.Label_Delete + Resources.Label_DictionaryItem, MessageBoxImage.Warning);
                if (mdr== MessageDialogResult.OK)
                {
                    // Only the item is deleted here; no user account is changed and no dictionary
                    // refresh follows.
                    isDeleted = await _dictItemService.Delete(dictItem.ID.ToString());
                    await _userManager.CreateAuditLog(new AuditLog { Place = "数据字典管理", Operate = "删除字典项记录,字典项:" + dictItem.Key + ",字典项值:" + GetAuditValue(dictItem), Result = isDeleted == true ? "成功" : "失败" });
                }
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
            finally
            {
                IsBusy = false;
            }

            if (isDeleted)
                ShowNotification(NotificationType.Success, Resources.MainWindow_TabHeader_DictionaryManagement, Resources.Label_DictionaryItem + "[" + dictItem.DisplayValue + "]" + Resources.Label_Deleted + ".");
            return isDeleted;
        }

        internal async Task<bool> UpdateDictionaryItem(DictionaryItem dictItem)
        {
            if (IsBusy)
            {
                return false;
            }

            bool isUpdated = false;
            try
            {
                IsBusy = true;
                // The linked user is updated only after the item update succeeds, but the audit
                // entry below is written either way.
                isUpdated = await _dictItemService.Update(dictItem);
                if (isUpdated)
                {
                    await UpdateUserByDictionaryItem(dictItem);
                }
                await _userManager.CreateAuditLog(new AuditLog { Place = "数据字典管理", Operate = "编辑字典项记录,字典项:" + dictItem.Key + ",字典项值:" + GetAuditValue(dictItem), Result = isUpdated == true ? "成功" : "失败" });
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
            finally
            {
                IsBusy = false;
            }
            if (isUpdated)
            {
                // Refetches the parent dictionary so the grid shows the stored item values.
                RefreshDictionary(dictItem.DictionaryID);// refresh dict
                ShowNotification(NotificationType.Success, Resources.MainWindow_TabHeader_DictionaryManagement, Resources.Label_DictionaryItem + "[" + dictItem.DisplayValue + "]" + Resources.Label_Updated + ".");
            }
            return isUpdated;
        }
    }
}

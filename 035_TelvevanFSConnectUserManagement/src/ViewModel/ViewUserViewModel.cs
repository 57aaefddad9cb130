/*
 * Backs a read-only popup that shows one user's details. When the popup opens it receives a
 * UserViewModel as payload, and OnSetpayload copies that row into bindable properties. Those
 * properties include the institution list and which of those institutions the user belongs to,
 * found by matching the comma-separated InstitutionId against that list. OK closes the popup with
 * a true result.
 */
using Telvevan.Core;
using Telvevan.Core.Presentation;
using Telvevan.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.FSConnect.Localization;
using Telvevan.FSConnect.UserManagement.DBContexts;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Telvevan.FSConnect.UserManagement.ViewModel
{
    public class ViewUserViewModel : PopupViewModel
    {
        public ViewUserViewModel(IServiceContainer container) : base(container)
        {
            OkCommand = new RelayCommand(OK);
            Institutions = new ObservableCollection<Core.Institution>();
        }

        private void OK()
        {
            // The null-conditional skips closing when no view container is attached. The list
            // screen's view window has no callback, so the true result is not acted on there.
            ViewContainer?.Close(true);
        }
        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
        }
        #region 属性
        private bool _isValid;
        public bool IsValid
        {
            get => _isValid;
            set { _isValid = value; RaisePropertyChanged("IsValid"); }
        }
        private string _userName;
        public string UserName
        {
            get => _userName;
            set { _userName = value; RaisePropertyChanged("UserName"); }
        }
        private string _name;
        public string Name
        {
            get => _name;
            set { _name = value; RaisePropertyChanged("Name"); }
        }
        private string _roleCode;
       
        public string RoleCode
        {
            get => _roleCode;
            set { _roleCode = value; RaisePropertyChanged("RoleCode"); }
        }
        private DateTimeOffset _createTime;
        public DateTimeOffset CreateTime
        {
            get => _createTime;
            set { _createTime = value; RaisePropertyChanged("CreateTime"); }
        }
        private int _ID;
        public int ID { get => _ID; set { _ID = value; RaisePropertyChanged("ID"); } }

        private string _extendID;
        public string ExtendID
        {
            get { return this._extendID; }
            set { this._extendID = value; RaisePropertyChanged("ExtendID"); }
        }
        private string _imageSouce;

        public string ImageSouce
        {
            get { return this._imageSouce; }
            set { this._imageSouce = value; RaisePropertyChanged("ImageSouce"); }
        }

        private ObservableCollection<Core.Institution> institutions;

        public ObservableCollection<Core.Institution> Institutions
        {
            get { return institutions; }
            set { institutions = value; RaisePropertyChanged("Institutions"); }
        }
        #endregion
        public RelayCommand OkCommand { get; set; }

        /// <summary>
        /// Any payload that is not a UserViewModel leaves every property unchanged.
        /// </summary>
        protected override void OnSetpayload(object payload)
        {
            base.OnSetpayload(payload);
            if (payload is UserViewModel)
            {
                UserViewModel u = payload as UserViewModel;
                ID = u.ID;
                UserName = u.Account;
                Name = u.Name;
                RoleCode = u.RoleCode;
                ExtendID = u.ExtendID;
                ImageSouce = null;
                IsValid = u.IsValid;
                // The user's institutions are copied into a new collection, and the membership
                // lookup below searches only this collection.
                Institutions = new ObservableCollection<Core.Institution>(u.Institution);
                // CreateTime is set only when the text parses as a date. Otherwise it keeps
                // whatever value it had before.
                if (DateTime.TryParse(u.CreateTime, out DateTime createTime))
                {
                    CreateTime = System.DateTime.Parse(u.CreateTime);
                }
                // An empty or null image string clears the image and shows an information
                // notification instead.
                if (!string.IsNullOrEmpty(u.ImageString))
                {
                    ImageSouce = u.ImageString;
                }
                else
                {
                    ImageSouce = null;
                    ShowNotification(Core.Presentation.NotificationType.Information, "未找到图片签名");
                }
                // The collection is created on first use and cleared on later payloads, so
                // selections from a previous user do not carry over.
                if (SelectedInstitution == null)
                {
                    SelectedInstitution = new ObservableCollection<Core.Institution>();
                }
                //清空
                SelectedInstitution.Clear();
                if (!string.IsNullOrEmpty(u.InstitutionId))
                {
                    // The ids are split but not trimmed. For example, "3,,5" yields "3", "" and
                    // "5", and the empty entry is skipped. With "3, 5" the entry " 5" will not
                    // equal an institution id of "5".
                    string[] strings = u.InstitutionId.Split(',');
                    var listInstitutions = strings;
                    for (int j = 0; j < listInstitutions.Length; j++)
                    {
                        string item = listInstitutions[j];
                        if (!string.IsNullOrEmpty(item))
                        {
                            // An id with no matching institution in Institutions is silently
                            // skipped.
                            var inst = Institutions.FirstOrDefault(i => i.InstitutionId == item);
                            if (inst != null)
                            {
                                SelectedInstitution.Add(inst);
                                RaisePropertyChanged("SelectedInstitution");
                            }
                        }
                    }
                }
            }
        }

        private ObservableCollection<Core.Institution> selectedInstitution;
        public ObservableCollection<Core.Institution> SelectedInstitution
        {
            get => selectedInstitution;
            // Replacing the collection also raises IsDirty, while adding items in OnSetpayload
            // raises only SelectedInstitution.
            set
            {
                selectedInstitution = value;
                RaisePropertyChanged("SelectedInstitution");
                OnPropertyChanged("IsDirty");
            }
        }
    }
}

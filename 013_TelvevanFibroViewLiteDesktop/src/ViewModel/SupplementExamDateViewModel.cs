/*
 * Dialog view model for filling in supplementary exam details: referring and check doctor,
 * operator, exam and applying department, and indications. The exam arrives as the view
 * container's payload. OnViewLoaded copies its values into the editable properties, rebuilds the
 * selected indications and starts loading check doctors in the background. Two configuration flags
 * decide which indication items are offered and how SaveIndication encodes the choice that
 * LoadMultIndication parses back. OK writes the edits onto the exam and returns it as the payload,
 * while Cancel returns none.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;

using Telvevan.FibroViewLite.Client;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class SupplementExamDateViewModel: ViewModelBase
    {

        /// <summary>
        /// Check-doctor items built by LoadCheckDoctors. The list is kept across calls, so each
        /// call appends to it rather than starting over.
        /// </summary>
        private List<DictionaryItem> dictionaryItems;

        /// <summary>
        /// The exam being edited, taken from the view container's payload in OnViewLoaded. OK
        /// writes into it, so it must be set before OK runs.
        /// </summary>
        public ExamViewModel SelectedSupplementExam { get; set; }

        private IDictionaryService _dictService;

        private IUserManager _userManager;

        private IDictionaryItemService _dictionaryItemService;

        private ObservableCollection<DictionaryItem> allIndicationItems;

        public ObservableCollection<DictionaryItem> AllIndicationItems
        {
            get
            {
                return allIndicationItems;
            }

            set
            {
                SetProperty(ref allIndicationItems, value);
            }
        }



        private string selectedExamExamDept;

        public string SelectedExamExamDept
        {
            get
            {
                return selectedExamExamDept;
            }

            set
            {
                selectedExamExamDept = value; RaisePropertyChanged("SelectedExamExamDept");
            }
        }

        private string selectedExamApplyDept;

        public string SelectedExamApplyDept
        {
            get
            {
                return selectedExamApplyDept;
            }

            set
            {
                selectedExamApplyDept = value; RaisePropertyChanged("SelectedExamApplyDept");
            }
        }

        /// <summary>
        /// Starts as an empty collection so the view can bind before LoadMultIndication replaces it
        /// with the exam's indications.
        /// </summary>
        private ObservableCollection<DictionaryItem> selectedExamIndication = new ObservableCollection<DictionaryItem>();
        public ObservableCollection<DictionaryItem> SelectedExamIndication
        {
            get
            {
                return selectedExamIndication;
            }

            set
            {
                selectedExamIndication = value; RaisePropertyChanged("SelectedExamIndication");
            }
        }

        /// <summary>
        /// Backed by shared configuration rather than a field, so a configuration change takes
        /// effect on the next LoadIndications or SaveIndication call. Setting it writes the
        /// configuration value.
        /// </summary>
        public bool IsEnableNewIndicationValue
        {
            get
            {
                return base.GetConfigValue<bool>("OtherSetting.IsEnableNewIndicationValue");
            }
            set
            {
                base.SetConfigValue("OtherSetting.IsEnableNewIndicationValue", value);
                RaisePropertyChanged("IsEnableNewIndicationValue");
            }
        }

        /// <summary>
        /// Only when this and IsEnableNewIndicationValue are both true are items with "new" in
        /// ExternalID offered and several keys saved.
        /// </summary>
        public bool IsEnableIndicationReport
        {
            get
            {
                return base.GetConfigValue<bool>("Plugin.IsEnableIndicationReport");
            }
            set
            {
                base.SetConfigValue("Plugin.IsEnableIndicationReport", value);
                RaisePropertyChanged("IsEnableIndicationReport");
            }
        }

        /// <summary>
        /// Queries the items whose DictionaryID is 1 and keeps one of two disjoint sets based on
        /// ExternalID. With both flags on, it keeps only items whose ExternalID contains "new".
        /// Otherwise it keeps only items whose ExternalID is empty or lacks "new". For example,
        /// ExternalIDs "new01", "" and "a7" give ["new01"] in the first case and ["", "a7"] in the
        /// second. A null query result leaves AllIndicationItems unchanged, and exceptions are
        /// logged but not rethrown.
        /// </summary>
        private async Task LoadIndications()
        {
            try
            {
                var indications = await _dictionaryItemService.Query((i) => i.DictionaryID == 1, false);
                
                if (indications != null)
                {
                    if (IsEnableNewIndicationValue && IsEnableIndicationReport)
                    {
                         AllIndicationItems = new ObservableCollection<DictionaryItem>(indications?.Where((i) => { return !string.IsNullOrEmpty(i.ExternalID) && i.ExternalID.Contains("new"); }));
                        return;
                    }
                    AllIndicationItems = new ObservableCollection<DictionaryItem>(indications?.Where((i) => { return string.IsNullOrEmpty(i.ExternalID) || false == i.ExternalID?.Contains("new"); }));
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        /// <summary>
        /// Builds the string stored in the exam's Indication. In the multi-value mode it joins the
        /// selected Keys with commas, so keys "K1" and "K2" give "K1,K2", which is the form
        /// LoadMultIndication splits again. Otherwise only the first selected item's DisplayValue
        /// is kept. An empty selection gives an empty string, and a null collection gives null.
        /// </summary>
        private string SaveIndication()
        {
            if (IsEnableNewIndicationValue && IsEnableIndicationReport && SelectedExamIndication != null)
            {
                return string.Join(",", SelectedExamIndication.Select((s) => { return s.Key; }));
            }
            else if (SelectedExamIndication != null)
            {
                if (SelectedExamIndication.FirstOrDefault() != null)
                {
                    return SelectedExamIndication.FirstOrDefault().DisplayValue;
                }
                else
                {
                    return string.Empty;
                }

            }
            return null;
        }

        public RelayCommand OKCommand { get; set; }

        public RelayCommand CancelCommand { get; set; }


        /// <summary>
        /// LoadIndications is started here without being awaited, so AllIndicationItems may still
        /// be empty when the view loads. LoadMultIndication loads it again in that case.
        /// </summary>
        public SupplementExamDateViewModel(IServiceContainer container) : base(container)
        {
            _dictService = container.Resolve<IDictionaryService>();
            _userManager = container.Resolve<IUserManager>();
            _dictionaryItemService = container.Resolve<IDictionaryItemService>();
            OKCommand = new RelayCommand(OK,false);
            CancelCommand = new RelayCommand(Cancel, false);
            AllIndicationItems = new ObservableCollection<DictionaryItem>();
            CheckDoctors = new ObservableCollection<DictionaryItem>();
            LoadIndications();
        }

        /// <summary>
        /// Copies each edited value onto SelectedSupplementExam, then hands that same exam back as
        /// the payload and closes with true.
        /// </summary>
        private void OK()
        {
            SelectedSupplementExam.ReferringPhysician = SelectedApplyDoctor;
            SelectedSupplementExam.CheckDoctor = SelectedCheckDoctor;
            SelectedSupplementExam.ExamDept = SelectedExamExamDept;
            SelectedSupplementExam.Indication = SaveIndication();
            SelectedSupplementExam.Operator = SelectedExamOperator;
            SelectedSupplementExam.ApplyDept = SelectedExamApplyDept;
            ViewContainer.Payload = SelectedSupplementExam;
            ViewContainer.Close(true);
        }

        /// <summary>
        /// Closes with false and clears the payload, so no exam is handed back to the opener.
        /// </summary>
        private void Cancel()
        {
            ViewContainer.Payload = null;
            ViewContainer.Close(false);
        }

        private ObservableCollection<DictionaryItem> checkDoctors;

        public ObservableCollection<DictionaryItem> CheckDoctors
        {
            get
            {
                return checkDoctors;
            }

            set
            {
                SetProperty(ref checkDoctors, value);
            }
        }

        /// <summary>
        /// Rebuilds SelectedExamIndication from the exam's comma-separated Indication string. A
        /// piece matches an item when it equals the item's Key, DisplayValue or Value, so strings
        /// saved in either SaveIndication format are found again. For example, "K1,K2" selects the
        /// items keyed K1 and K2. An empty or null Indication clears the selection instead.
        /// </summary>
        private async Task LoadMultIndication(ExamViewModel selectedExam)
        {
            try
            {
                if (selectedExam != null)
                {
                   
                    var indications = selectedExam.ReportIndication;
                    if (!string.IsNullOrEmpty(selectedExam.Indication))
                    {                      
                        indications = selectedExam.Indication.Split(',');
                    }
                    else
                    {
                        indications = null;
                    }


                    if (indications!=null)
                    {
                        var strSplit = indications;
                        // 获取所有的检查原因条目
                        if (AllIndicationItems == null || !AllIndicationItems.Any())
                        {
                            await LoadIndications();
                        }

                        // The query is lazy, so it is evaluated inside the UI-thread action below,
                        // against AllIndicationItems as it stands at that moment.
                        var allSelectedItems = AllIndicationItems?.Where((a) => { return strSplit.Any((s) => { return a.Key==s||a.DisplayValue==s||a.Value.Equals(s); }); });

                        // The bound collection is replaced on the UI thread at ApplicationIdle
                        // priority, after work the dispatcher treats as more urgent.
                        ExecuteOnUIThread(new Action(()=> { 
                        var lst = new List<DictionaryItem>(allSelectedItems);
                         SelectedExamIndication = new ObservableCollection<DictionaryItem>(lst);}),DispatcherPriority.ApplicationIdle);
                    }
                    else // 新数据当 view 关闭时，会保存为 null, 当此处清空data，如果用户跳转到别的详情界面，会清空数据
                    {
                        ExecuteOnUIThread(new Action(() => { SelectedExamIndication?.Clear(); }), DispatcherPriority.ApplicationIdle);
                        
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }


        }

        protected override async void OnViewLoaded()
        {
            base.OnViewLoaded();

            // Doctor and department values are copied in before the check-doctor list loads, so
            // LoadCheckDoctors can match them by name.
            if (ViewContainer.Payload != null)
            {
                // A payload that is not an ExamViewModel leaves SelectedSupplementExam null, and
                // every value copied below then becomes null through the ?. reads.
                SelectedSupplementExam = ViewContainer.Payload as ExamViewModel;

                RaisePropertyChanged("SelectedSupplementExam");
                RaisePropertyChanged("SelectedExamExamDept");
                RaisePropertyChanged("SelectedExamApplyDept");
                RaisePropertyChanged("SelectedExamOperator");
                RaisePropertyChanged("SelectedExamIndication");

                SelectedApplyDoctor = SelectedSupplementExam?.ReferringPhysician;
                SelectedExamExamDept = SelectedSupplementExam?.ExamDept;
                  // Awaited, so the selected indications are rebuilt before the remaining fields
                  // are copied and before the check-doctor load starts.
                  await LoadMultIndication(SelectedSupplementExam);
                SelectedExamOperator = SelectedSupplementExam?.Operator;
                SelectedExamApplyDept = SelectedSupplementExam?.ApplyDept;
                SelectedCheckDoctor = SelectedSupplementExam?.CheckDoctor;
            }


            // Check doctors load on a worker thread; the collection is assigned in LoadCheckDoctors
            // through the UI thread.
            Task.Run(async () => { 
            await LoadCheckDoctors(); });
        }

        /// <summary>
        /// Turns each user from GetCheckUser into a DictionaryItem, with Name as DisplayValue and
        /// ExtendID as ExternalID, and publishes the list on the UI thread. int.Parse throws
        /// FormatException for an ID that is not a whole number, which ends this load.
        /// </summary>
        private async Task LoadCheckDoctors()
        {
            var checkDoctors = await _userManager.GetCheckUser();
            if (checkDoctors != null)
            {
                dictionaryItems = dictionaryItems ?? new List<DictionaryItem>();

                foreach (var u in checkDoctors)
                {
                    dictionaryItems.Add(new DictionaryItem()
                    {
                        DisplayValue = u.Name,
                        ExternalID = u.ExtendID,
                        ID = int.Parse(u.ID)
                    });
                }
            }

            if (dictionaryItems != null)
            {
                ExecuteOnUIThread(() =>
                {
                    CheckDoctors = new ObservableCollection<DictionaryItem>(dictionaryItems);
                    // Preselects by name, using the exam's CheckDoctor when it is set and
                    // otherwise the configured DefaultCheckDoctor. No match gives null. Because
                    // the SelectedDicItem setter always assigns, SelectedCheckDoctor then becomes
                    // null too, so an exam naming a doctor absent from the list loses that name.
                    SelectedDicItem = (!string.IsNullOrEmpty(SelectedSupplementExam?.CheckDoctor)) ? dictionaryItems?.Where((d) => { return d.DisplayValue == SelectedSupplementExam?.CheckDoctor; }).FirstOrDefault() : dictionaryItems?.Where((d) => { return d.DisplayValue == DefaultCheckDoctor; }).FirstOrDefault();
                    // Makes the same choice for the applying doctor. However, the
                    // SelectedApplyDicItem setter returns early when the value is unchanged. So a
                    // null result, with no item selected before, leaves SelectedApplyDoctor
                    // holding the name copied in OnViewLoaded.
                    SelectedApplyDicItem = (!string.IsNullOrEmpty(SelectedSupplementExam?.ReferringPhysician)) ? dictionaryItems?.Where((a) => { return a.DisplayValue == SelectedSupplementExam?.ReferringPhysician; }).FirstOrDefault() : dictionaryItems?.Where((d) => { return d.DisplayValue == DefaultApplyDoctor; }).FirstOrDefault();
                }, DispatcherPriority.ApplicationIdle);
            }
        }

        private async Task<List<DictionaryItem>> LoadDicData(string DictionaryName)
        {
            var dic = await _dictService.Query((d) => d.Name == DictionaryName, false);
            return dic.SingleOrDefault()?.Items;
        }

        private string selectedApplyDoctor;
        public string SelectedApplyDoctor
        {
            get
            {
                return selectedApplyDoctor;
            }

            set
            {
                selectedApplyDoctor = value; RaisePropertyChanged("SelectedApplyDoctor");
            }
        }

        private string selectedCheckDoctor;

        public string SelectedCheckDoctor
        {
            get
            {
                return selectedCheckDoctor;
            }

            set
            {
                selectedCheckDoctor = value; RaisePropertyChanged("SelectedCheckDoctor");

            }
        }

        private string selectedExamOperator;

        public string SelectedExamOperator
        {
            get
            {
                return selectedExamOperator;
            }

            set
            {
                selectedExamOperator = value; RaisePropertyChanged("SelectedExamOperator");
            }
        }

        private DictionaryItem selectedApplyDicItem;

        /// <summary>
        /// Picking an item also sets SelectedApplyDoctor to its DisplayValue, which is the string
        /// OK stores as ReferringPhysician.
        /// </summary>
        public DictionaryItem SelectedApplyDicItem
        {
            get
            {
                return selectedApplyDicItem;
            }

            set
            {
                if (value == selectedApplyDicItem)
                    return;
                SelectedApplyDoctor = value?.DisplayValue;
                selectedApplyDicItem = value;
                RaisePropertyChanged("SelectedApplyDicItem");
            }
        }

        private DictionaryItem selectedDicItem;

        /// <summary>
        /// Keeps SelectedCheckDoctor in step with the chosen item's DisplayValue. There is no
        /// equality check, so even setting null clears the name.
        /// </summary>
        public DictionaryItem SelectedDicItem
        {
            get
            {
                return selectedDicItem;
            }

            set
            {
                selectedDicItem = value; SelectedCheckDoctor = value?.DisplayValue; RaisePropertyChanged("SelectedDicItem");
            }
        }

        /// <summary>
        /// Configuration-backed fallback name that LoadCheckDoctors uses when the exam has no
        /// referring physician.
        /// </summary>
        public string DefaultApplyDoctor
        {
            get
            {
                return base.GetConfigValue<string>("OtherSetting.DefaultApplyDoctor");
            }
            set
            {
                base.SetConfigValue("OtherSetting.DefaultApplyDoctor", value);
                RaisePropertyChanged("DefaultApplyDoctor");
            }
        }

        /// <summary>
        /// Configuration-backed fallback name that LoadCheckDoctors uses when the exam has no check
        /// doctor.
        /// </summary>
        public string DefaultCheckDoctor
        {
            get
            {

                return base.GetConfigValue<string>("OtherSetting.DefaultCheckDoctor");
            }
            set
            {
                base.SetConfigValue("OtherSetting.DefaultCheckDoctor", value);
                RaisePropertyChanged("DefaultCheckDoctor");
            }
        }
    }
}

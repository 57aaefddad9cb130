/*
 * Backs a popup for editing score entries and the values recorded against each one, holding value
 * additions, edits and deletions in memory until Save sends them to IScoreMedicalValueService. On
 * load, the popup's payload supplies the starting ScoreMedicals list. Selecting a score copies its
 * values into ScoreMedicalValues and puts back any queued, unsaved additions for it.
 * InsertDictionary, UpdateDictionary and DeleteDictionary fill three queues under an IsBusy guard.
 * Save sends the queued additions, then the edits, then the deletions, one request at a time,
 * patches each score's value list from the replies, and hands ScoreMedicals back as the payload on
 * close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Connectivity;
using Telvevan.FibroViewLite.Desktop.Model;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class AddScoreViewModel : PopupViewModel
    {
        private IScoreMedicalValueService _scoreMedicalValueService;
        /// <summary>
        /// Values queued by InsertDictionary and sent as create requests by SaveNew.
        /// </summary>
        private List<ScoreMedicalValueModel> newValueModels;
        /// <summary>
        /// Values queued by DeleteDictionary and sent as delete requests by SaveUpdate.
        /// </summary>
        private List<ScoreMedicalValueModel> deleteValueModels;
        /// <summary>
        /// Values queued by UpdateDictionary and sent as edit requests by SaveDelete.
        /// </summary>
        private List<ScoreMedicalValueModel> updateValueModels;

        public Dictionary<string, object> keyValuePairs = null;
        public AddScoreViewModel(IServiceContainer container) : base(container)
        {
            this.container = container;
            // The service is resolved once here, and every save method goes through this single
            // instance.
            _scoreMedicalValueService = container.Resolve<IScoreMedicalValueService>();



            SelectedScoreMedicalCommand = new RelayCommand<ScoreMedicalModel>(s => SelectedScoreMedical(s));
            AddScoreMedicalsCommand = new RelayCommand(AddScoreMedicals);
            SaveCommand = new RelayCommand(Save);
            ScoreMedicals = new List<ScoreMedicalModel>();
            ScoreMedicalValues = new List<ScoreMedicalValueModel>();
            // Empty drafts are created up front so bindings have an object to edit before anything
            // is selected or added.
            ScoreMedical = new ScoreMedicalModel();
            ScoreMedicalValue = new ScoreMedicalValueModel();
            newValueModels = new List<ScoreMedicalValueModel>();
            deleteValueModels = new List<ScoreMedicalValueModel>();
            updateValueModels = new List<ScoreMedicalValueModel>();
            keyValuePairs = null;
            keyValuePairs = new Dictionary<string, object>();
        }

        private async Task SaveNew()
        {
            foreach (ScoreMedicalValueModel item in newValueModels)
            {
                // Only the ID of the score the value belongs to, the patient, the notes and the
                // result are sent, so any queued CreateTime is left for the server to assign.
                ScoreMedicalIndexValueReq req = new ScoreMedicalIndexValueReq
                {
                    MedicalIllustrateID = item.MedicalIllustrateID,
                    Notes = item.Notes,
                    PatientID = item.PatientID,
                    Result = item.Result
                };
                ScoreMedicalIndexValue result = null;
                // Each request runs on a background task and is awaited before the next is sent, so
                // the messages appear in the order the values were queued.
                await Task.Run(async () =>
                {
                    result = await _scoreMedicalValueService.CreateScoreMedicalIndexValue(req);
                    if (result != null)
                    {
                        // On success, the queued value in the matching score's list is replaced by
                        // the value the server returned, with its server-assigned ID and
                        // CreateTime.
                        foreach (ScoreMedicalModel s in ScoreMedicals.Where(s => s.ID == result.MedicalIllustrateID))
                        {
                            lock (s)
                            {
                                // The score's list is copied, with a null list treated as empty,
                                // then edited and assigned back as a new instance instead of being
                                // changed in place.
                                List<ScoreMedicalValueModel> models = new List<ScoreMedicalValueModel>(s.ScoreMedicalValueModels ?? new List<ScoreMedicalValueModel>());
                                models.Remove(item);
                                models.Add(new ScoreMedicalValueModel { ID = result.ID, CreateTime = result.CreateTime, MedicalIllustrateID = result.MedicalIllustrateID, Notes = result.Notes, PatientID = result.PatientID, Result = result.Result });
                                s.ScoreMedicalValueModels = new List<ScoreMedicalValueModel>(models);
                            }
                        }
                        ShowMessage("添加成功");
                    }
                    else
                    {
                        // On failure the queued value is removed from the first score whose ID
                        // matches, so it no longer shows as saved; the ?. operators skip this when
                        // there is no such score or it has no list.
                        ScoreMedicals.Where(s => s.ID == item.MedicalIllustrateID).FirstOrDefault()?.ScoreMedicalValueModels?.Remove(item);
                        ShowMessage("添加失败");
                    }
                });
                
             
            }
        }

        /// <summary>
        /// Sends the edits queued in updateValueModels, one awaited request at a time.
        /// </summary>
        private async Task SaveDelete() 
        {
            foreach (ScoreMedicalValueModel item in updateValueModels)
            {
                // Entries with ID 0 are skipped, so an edit only reaches the server for a value
                // that already has a server ID.
                if(item.ID != 0)
                {
                    ScoreMedicalIndexValueEditReq req = new ScoreMedicalIndexValueEditReq
                    {
                        ID = item.ID,
                        Notes = item.Notes,
                        Result = item.Result
                    };
                    await Task.Run(async () => {
                        if (await _scoreMedicalValueService.UpdateMedicalIndexValue(req))
                        {
                            foreach (ScoreMedicalModel model in ScoreMedicals)
                            {
                                if(model.ID == SelectedScoreMedicalModel.ID)
                                {
                                    // On success, each score whose ID equals the currently
                                    // selected score's ID gets a copy of the displayed
                                    // ScoreMedicalValues, not a list rebuilt from the edited item.
                                    model.ScoreMedicalValueModels = new List<ScoreMedicalValueModel>(ScoreMedicalValues);
                                }
                            }
                            ShowMessage("修改成功");
                        }
                        else
                        {
                            ShowMessage("修改失败");
                        }
                    });
                   
                }
            }
        }

        /// <summary>
        /// Sends the deletions queued in deleteValueModels, one awaited request at a time.
        /// </summary>
        private async Task SaveUpdate()
        {
            foreach (ScoreMedicalValueModel item in deleteValueModels)
            {
                // A queued deletion with ID 0 sends no request.
                if(item.ID != 0)
                {
                    await Task.Run(async () => {
                        if (await _scoreMedicalValueService.DeleteMedicalIndexValue(item.ID))
                        {
                            foreach (ScoreMedicalModel model in ScoreMedicals)
                            {
                                if (model.ID == item.MedicalIllustrateID)
                                {
                                    lock (model)
                                    {
                                        // Rebuilds the score's list without the deleted ID,
                                        // treating a null list as empty. For example, IDs [3, 7,
                                        // 9] after deleting 7 become [3, 9].
                                        model.ScoreMedicalValueModels = new List<ScoreMedicalValueModel>((model.ScoreMedicalValueModels ?? new List<ScoreMedicalValueModel>()).Where(v => v.ID != item.ID));
                                    }
                                }
                            }
                            ShowMessage("删除成功");
                        }
                        else
                        {
                            ShowMessage("删除失败");
                        }
                    }
                    );
                  
                }
            }
        }


        /// <summary>
        /// Bound to SaveCommand. Additions go first, then edits, then deletions; each step awaits
        /// all of its requests before the next step begins.
        /// </summary>
        private async void Save()
        {
            try
            {
                await SaveNew();
                await SaveDelete();
                await SaveUpdate();
   

                if (ViewContainer != null)
                {
                    ViewContainer.Payload = ScoreMedicals;
                    // The server calls above have all answered, so the success handlers have
                    // already replaced the value lists on these ScoreMedicalModel objects; a call
                    // that throws skips this and the catch below reports it.
                    ViewContainer.Close(true);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the three steps stops the sequence, so the popup stays open
                // and the message is shown to the user.
                this._log.Error(ex);
                this.ShowMessage(ex.Message);
            }
        }

        /// <summary>
        /// Adds the current draft to ScoreMedicals, then swaps in a fresh draft so the next add
        /// does not reuse the object already in the list.
        /// </summary>
        private void AddScoreMedicals()
        {
            ScoreMedicals.Add(ScoreMedical);
            ScoreMedical = null;
            ScoreMedical = new ScoreMedicalModel();
        }

        private void AddScoreMedicalValues()
        {

        }

        /// <summary>
        /// Copies the chosen score's values for display. A null model or a null value list gives an
        /// empty list.
        /// </summary>
        private void SelectedScoreMedical(ScoreMedicalModel model)
        {
            ScoreMedicalValues = new List<ScoreMedicalValueModel>(model?.ScoreMedicalValueModels ?? new List<ScoreMedicalValueModel>());
        }

        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            // The payload must be a List<ScoreMedicalModel>. Otherwise "as" gives null and the
            // List constructor throws ArgumentNullException. The copy means adding scores does not
            // change the caller's list object.
            ScoreMedicals = new List<ScoreMedicalModel>(ViewContainer.Payload as List<ScoreMedicalModel>);
        }

        public RelayCommand<ScoreMedicalModel> SelectedScoreMedicalCommand { get; set; }

        public RelayCommand AddScoreMedicalValuesCommand { get; set; }

        public RelayCommand AddScoreMedicalsCommand { get; set; }

        public RelayCommand SaveCommand { get; set; }

        private List<ScoreMedicalModel> scoreMedicals;
        public List<ScoreMedicalModel> ScoreMedicals
        {
            get { return scoreMedicals; }
            set
            {
                this.SetProperty(ref scoreMedicals, value, "ScoreMedicals");
            }
        }

        private List<ScoreMedicalValueModel> scoreMedicalValues;
        private readonly IServiceContainer container;
        private bool isItemsViewEnabled;

        /// <summary>
        /// Unlike the other properties, this setter assigns and raises the change notification
        /// every time, even when the same list is set again.
        /// </summary>
        public List<ScoreMedicalValueModel> ScoreMedicalValues
        {
            get { return scoreMedicalValues; }
            set 
            {
                scoreMedicalValues = value;
                RaisePropertyChanged("ScoreMedicalValues");
            }
        }

        private ScoreMedicalModel scoreMedical;
        public ScoreMedicalModel ScoreMedical
        {
            get { return scoreMedical; }
            set
            {
                this.SetProperty(ref scoreMedical, value, "ScoreMedical");
            }
        }

        private ScoreMedicalValueModel scoreMedicalValue;
        public ScoreMedicalValueModel ScoreMedicalValue
        {
            get { return scoreMedicalValue; }
            set
            {
                this.SetProperty(ref scoreMedicalValue, value, "ScoreMedicalValue");
            }
        }
        private ScoreMedicalModel selectedScoreMedicalModel;
        /// <summary>
        /// Changing the selection stores the value first, then refreshes ScoreMedicalValues and
        /// calls IsExistItem, both of which read the stored selection.
        /// </summary>
        public ScoreMedicalModel SelectedScoreMedicalModel
        {
            get { return selectedScoreMedicalModel; }
            set
            {
                this.SetProperty(ref selectedScoreMedicalModel, value, "SelectedScoreMedicalModel");
                SelectedScoreMedical(selectedScoreMedicalModel);
                IsExistItem();
            }
        }

        /// <summary>
        /// Enables the items view only while a score is selected. It then puts back into that
        /// score's list any queued addition with the same score ID and PatientID that is not
        /// already there. For example, a queued value with MedicalIllustrateID 5 and PatientID 9
        /// reappears when score 5 of patient 9 is selected again, and the display list is rebuilt
        /// from the score's list.
        /// </summary>
        private void IsExistItem()
        {
            IsItemsViewEnabled = SelectedScoreMedicalModel == null ? false : true;
            if(SelectedScoreMedicalModel != null && newValueModels.Any(n=> n.MedicalIllustrateID == SelectedScoreMedicalModel.ID && n.PatientID == SelectedScoreMedicalModel.PatientID))
            {
                foreach (ScoreMedicalValueModel item in newValueModels)
                {
                    if(item.MedicalIllustrateID == SelectedScoreMedicalModel.ID && item.PatientID == SelectedScoreMedicalModel.PatientID && !SelectedScoreMedicalModel.ScoreMedicalValueModels.Contains(item))
                    {
                        SelectedScoreMedicalModel.ScoreMedicalValueModels.Add(item);
                        ScoreMedicalValues = new List<ScoreMedicalValueModel>(SelectedScoreMedicalModel.ScoreMedicalValueModels);
                        RaisePropertyChanged("ScoreMedicalValues");
                        RaisePropertyChanged("ScoreMedicalValueModels");
                    }
                }
            }
            RaisePropertyChanged("IsItemsViewEnabled");
        }

        public bool IsItemsViewEnabled
        {
            get { return isItemsViewEnabled; }
            set
            {
                this.SetProperty(ref isItemsViewEnabled, value, "IsItemsViewEnabled");
            }
        }

        /// <summary>
        /// Stamps a new value with the selected score's PatientID and ID and the current time, then
        /// queues it for SaveNew. It returns false without queuing while IsBusy is set.
        /// </summary>
        internal bool InsertDictionary(ScoreMedicalValueModel dict)
        {

            if (IsBusy)
                return false;
            try
            {
                IsBusy = true;
                // The last displayed value also gets the current time. With an empty
                // ScoreMedicalValues, Last() throws; the catch reports the error and returns
                // false, and nothing is queued.
                ScoreMedicalValues.Last().CreateTime = DateTime.Now;
                dict.PatientID = SelectedScoreMedicalModel.PatientID;
                dict.CreateTime = DateTime.Now;
                dict.MedicalIllustrateID = SelectedScoreMedicalModel.ID;
                newValueModels.Add(dict);
                return true;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex);
                return false;
            }
            finally
            {
                // IsBusy is cleared on the UI thread whether the value was queued, refused by an
                // exception or rejected.
                this.ExecuteOnUIThread(() => IsBusy = false);
            }
        }

        /// <summary>
        /// Queues a value for deletion after stamping it with the selected score's PatientID and
        /// ID.
        /// </summary>
        internal bool DeleteDictionary(ScoreMedicalValueModel dict)
        {
 
            if (IsBusy)
                return false;
            try
            {
                IsBusy = true;
                dict.PatientID = SelectedScoreMedicalModel.PatientID;
                dict.MedicalIllustrateID = SelectedScoreMedicalModel.ID;
                // A value still waiting in newValueModels is dropped from that queue and from the
                // selected score's list, so it is never sent as an addition.
                if (newValueModels.Remove(dict))
                {
                    SelectedScoreMedicalModel.ScoreMedicalValueModels?.Remove(dict);
                }
                // Every value is queued for deletion, including one just dropped from the addition
                // queue; SaveUpdate sends no request for entries whose ID is 0.
                deleteValueModels.Add(dict);
                return true;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex);
                return false;
            }
            finally
            {
                this.ExecuteOnUIThread(() => IsBusy = false);
            }
        }

        /// <summary>
        /// Queues the edited value for SaveDelete without changing any of its fields; the same
        /// IsBusy guard and reset apply as in InsertDictionary.
        /// </summary>
        internal bool UpdateDictionary(ScoreMedicalValueModel dict, ScoreMedicalValueModel oldValue)
        {
            if (IsBusy)
                return false;
            try
            {
                IsBusy = true;
                updateValueModels.Add(dict);
                return true;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex);
                return false;
            }
            finally
            {
                this.ExecuteOnUIThread(() => IsBusy = false);
            }
        }
    }
}

/*
 * Backs a popup that completes a new report template. The ReportTemplateModel lives in
 * ViewContainer.Payload, and Name edits its DisplayName; the usage check boxes and page number
 * stay on this object until OK. OK is enabled only for a model with a non-blank name, a file and
 * at least one usage. OnOK folds the choices into the model before closing with it, and activation
 * info is fetched in the background at construction.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FSConnect.Localization;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class NewReportTemplateViewModel : PopupViewModel
    {
        public RelayCommand OK { get; private set; }
        public RelayCommand Cancel { get; private set; }

        /// <summary>
        /// Proxies Model.DisplayName; without a model it returns null and ignores sets.
        /// </summary>
        public string Name
        {
            get
            {
                return Model?.DisplayName;
            }
            set
            {
                if (Model != null && Model.DisplayName != value)
                {
                    Model.DisplayName = value;
                    RaisePropertyChanged("Name");
                    OK.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Has no field of its own: without a ViewContainer, a set only raises the notification and
        /// the get returns null.
        /// </summary>
        public ReportTemplateModel Model
        {
            get
            {
                return ViewContainer?.Payload as ReportTemplateModel;
            }
            set
            {
                if (ViewContainer != null)
                {
                    ViewContainer.Payload = value;
                }
                RaisePropertyChanged("Model");
            }
        }

        /// <summary>
        /// Starts at 1 from the constructor and is copied to Model.CurrentPage on OK.
        /// </summary>
        private int currentPage;
        public int CurrentPage
        {
            get => currentPage;
            set => SetProperty(ref currentPage, value);
        }


        #region Usage

        private bool _isLiver;

        public bool IsLiver
        {
            get { return _isLiver; }
            set
            {
                _isLiver = value;
                OnPropertyChanged("IsLiver");
                OK?.RaiseCanExecuteChanged();
            }
        }
        /// <summary>
        /// Does not affect whether OK is enabled; on OK it only sets ReportOtherType.
        /// </summary>
        private bool isNewIndicationValue;
        public bool IsNewIndicationValue
        {
            get => isNewIndicationValue;
            set => SetProperty(ref isNewIndicationValue, value);
        }

        private bool _isSpleen;

        public bool IsSpleen
        {
            get { return _isSpleen; }
            set
            {
                _isSpleen = value;
                OnPropertyChanged("IsSpleen");
                OK?.RaiseCanExecuteChanged();
            }
        }

        private bool _isClinical;

        public bool IsClinical
        {
            get { return _isClinical; }
            set
            {
                _isClinical = value;
                OnPropertyChanged("IsClinical");
                OK?.RaiseCanExecuteChanged();
            }
        }

        private bool isScore;

        public bool IsScore
        {
            get { return isScore; }
            set
            {
                SetProperty(ref isScore, value);
                OK?.RaiseCanExecuteChanged();
            }
        }


        /// <summary>
        /// Each read blocks on a configuration lookup, and OnOK reads it once.
        /// </summary>
        public bool IsPublicWelfare
        {
            get
            {
                return GetLicenseModel();
            }
        }
        #endregion

        public NewReportTemplateViewModel(IServiceContainer scope) : base(scope)
        {
            CurrentPage = 1;
            OK = new RelayCommand(OnOK, OnCanOK);
            Cancel = new RelayCommand(OnCancel);
            // The result is stored in _activationInfo whenever it arrives; nothing here waits for
            // it.
            Task.Run(async () =>
            {
              await LoadActivationInfo();
            });
        }

        /// <summary>
        /// Trims before the blank test, so a name of only spaces keeps OK disabled.
        /// </summary>
        private bool OnCanOK()
        {
            return (Model != null)
                && !string.IsNullOrWhiteSpace(Model.DisplayName?.Trim())
                && !string.IsNullOrWhiteSpace(Model.File)
                && HasUsage();
        }


        private bool HasUsage()
        {
            return IsLiver || IsSpleen || IsScore || IsClinical;
        }

        private async Task LoadActivationInfo()
        { 
            _activationInfo = await _serviceManager.GetActivationInfoAsync();
        }

        /// <summary>
        /// True only when the Reporting.Standard.LicenseModel setting equals szjk. The lookup runs
        /// inside Task.Run and the caller waits on it, blocking until the value arrives. A failed
        /// lookup surfaces from Wait as an exception.
        /// </summary>
        private bool GetLicenseModel()
        {
            var licModel = LicenseModeEnum.zhc;
            Task.Run(async () =>
            {
                licModel = await _configurationService.Get<LicenseModeEnum>("Reporting.Standard.LicenseModel");
            }).Wait();
            return Equals(LicenseModeEnum.szjk, licModel);
        }

        /// <summary>
        /// Usage is reset to Indecent before the chosen flags are OR-ed in, so earlier usage on the
        /// model is dropped: Liver and Score give Indecent | Liver | Score. LicenseModel and
        /// ReportOtherType are set only when their option applies; otherwise they keep the model's
        /// values.
        /// </summary>
        private void OnOK()
        {
            Model.Usage = Usage.Indecent;
            if (IsPublicWelfare)
            {
                Model.LicenseModel = LicenseModeEnum.szjk;
            }


            if (IsLiver)
            {
                Model.Usage = Model.Usage | Usage.Liver;
            }

            if (IsSpleen)
            {
                Model.Usage = Model.Usage | Usage.Spleen;
            }

            if (IsClinical)
            {
                Model.Usage = Model.Usage | Usage.Clinical;
            }

            if (IsScore)
            {
                Model.Usage = Model.Usage | Usage.Score;
            }

            if (IsNewIndicationValue)
            {
                Model.ReportOtherType = ReportOtherType.IsNewIndicationValue;
            }

            Model.CurrentPage = CurrentPage;

            Close(true, Model);
        }

        /// <summary>
        /// Closes without a result payload.
        /// </summary>
        private void OnCancel()
        {
            Close(false);
        }
    }
}

/*
 * Edits an existing patient in a dialog. When the view loads, a Patient payload is cloned and its
 * fields are copied into bindable properties. SavePatientCommand checks that a name is present,
 * writes the properties back into the clone and sends it to the patient service's Update with the
 * current session ID. On success it shows a message and closes with true; on an exception it
 * closes with false. The update only happens if the load step found a Patient with a positive ID.
 * Otherwise Save skips the service call and still reports success.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FSConnect.Localization;
using System;
using System.Windows;
using System.Windows.Threading;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class EditPatientViewModel : ViewModelBase
    {

        /// <summary>
        /// Resolved once in the constructor and used only by SavePatientAsync.
        /// </summary>
        private IPatientClientService _patientService;

        /// <summary>
        /// Holds the result of Clone() on the payload. Save writes edits into this object and sends
        /// it to the service, rather than writing into the payload reference.
        /// </summary>
        private Patient _payloadPatient;

        public EditPatientViewModel(IServiceContainer scope)
            : base(scope)
        {
            _patientService = scope.Resolve<IPatientClientService>();

            // Wraps an async void method, so the command returns before the update finishes.
            // Errors are handled inside SavePatientAsync.
            SavePatientCommand = new RelayCommand(SavePatientAsync);
        }


        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            // If the payload is not a Patient, every property keeps its default and
            // _payloadPatient stays null, so a later save does not call Update.
            var patient = this.ViewContainer.Payload as Patient;
            if (patient != null)
            {
                _payloadPatient = patient.Clone() as Patient;

                FirstName = _payloadPatient.FirstName;
                LastName = _payloadPatient.LastName;
                Code = _payloadPatient.Code;
                Contact = _payloadPatient.Contact;
                if (_payloadPatient.DateOfBirth != null)
                {
                    // A birth date stored as a plain date (midnight) is shown as stored; one stored
                    // as UTC, with a time of day, is converted to local time. On save only the date
                    // part is written back.
                    var dateOfBirth = _payloadPatient.DateOfBirth.Value;
                    BirthDate = dateOfBirth.TimeOfDay == TimeSpan.Zero ? dateOfBirth : dateOfBirth.ToLocalTime();
                }
                // Nullable fields are copied only when they have a value. Otherwise the property
                // keeps its default, which for Gender is the enum's default member.
                if (_payloadPatient.Gender != null)
                {
                    Gender = _payloadPatient.Gender.Value;
                }
                if (_payloadPatient.Height != null)
                {
                    Height = _payloadPatient.Height.Value;
                }
                if (_payloadPatient.Weight != null)
                {
                    Weight = _payloadPatient.Weight.Value;
                }
                //DM
                DM_New = _payloadPatient.DM_New;
                // Assigning DM_New just above also stamps DMDate with the current UTC time,
                // because that setter has no equality check.
                HisNo = _payloadPatient.HospitalCardNo;
                DsPatientUid = _payloadPatient.DsPatientUid;
                Remark = _payloadPatient.Remark;
                // The patient field AeraCode feeds AreaNo, and Save writes it back the same way.
                AreaNo = _payloadPatient.AeraCode;
                CheckNo = _payloadPatient.CheckupPatientNo;

                ESPass = _payloadPatient.ESPass;
            }
            this.OnPropertyChanged("ChildWindow");
            // Lets bound controls re-query the save command after the payload has been applied.
            SavePatientCommand.RaiseCanExecuteChanged();
        }

        public RelayCommand SavePatientCommand
        {
            get;
            private set;
        }

        #region "Properties"
        private DateTime? _birthDate;
        public DateTime? BirthDate
        {
            get
            {
                return _birthDate;
            }
            set
            {
                if (_birthDate != value)
                {
                    _birthDate = value;
                    // Age mirrors the birth date as text rather than a computed age. For example,
                    // 5 March 1980 becomes "1980/03/05", with the slashes replaced by the current
                    // culture's date separator. Clearing the date sets Age to null.
                    Age = (null != value) ? value.Value.ToString("yyyy/MM/dd") : null;
                    OnPropertyChanged("Age");
                    OnPropertyChanged("BirthDate");
                }
            }
        }
        private string _age;
        public string Age
        {
            get
            {
                return _age;
            }
            set
            {
                // Any exception thrown while storing or notifying is shown through
                // ShowErrorMessage instead of being passed to the binding.
                try
                {

                    _age = value;
                    OnPropertyChanged("Age");
                }
                catch (Exception ex) { this.ShowErrorMessage(ex); }
            }
        }

        string _firstName;
        public string FirstName
        {
            get
            {
                return _firstName;
            }
            set
            {
                if (_firstName != value)
                {
                    _firstName = value;
                    OnPropertyChanged("FirstName");
                }
            }
        }

        string _lastName;
        public string LastName
        {
            get
            {
                return _lastName;
            }
            set
            {
                if (_lastName != value)
                {
                    _lastName = value;
                    OnPropertyChanged("LastName");
                }
            }
        }


        private string _code;
        public string Code
        {
            get
            {
                return _code;
            }
            set
            {
                if (_code != value)
                {
                    _code = value;
                    OnPropertyChanged("Code");
                }
            }
        }

        private string _contact;
        public string Contact
        {
            get
            {
                return _contact;
            }
            set
            {
                if (_contact != value)
                {
                    _contact = value;
                    OnPropertyChanged("Contact");
                }
            }
        }

        private double? _weight;
        public double? Weight
        {
            get
            {
                return _weight;
            }
            set
            {
                if (_weight != value)
                {
                    // Values are rounded to one decimal place, so 70.26 is stored as 70.3. If the
                    // rounded value equals the stored one, nothing changes and no notification is
                    // raised. A null value is stored without raising a change notification.
                    if (null != value)
                    {
                        var temp = Math.Round(value.Value, 1);
                        if (_weight != temp)
                        {
                            _weight = temp;
                            OnPropertyChanged("Weight");
                        }
                    }
                    else
                    {
                        _weight = null;
                    }
                }
            }
        }

        private double? _height;
        public double? Height
        {
            get
            {
                return _height;
            }
            set
            {
                // Unlike Weight, Height is stored without rounding.
                if (_height != value)
                {
                    _height = value;
                    OnPropertyChanged("Height");
                }
            }
        }


        private Gender _gender;
        public Gender Gender
        {
            get
            {
                return _gender;
            }
            set
            {
                if (_gender != value)
                {
                    _gender = value;
                    OnPropertyChanged("Gender");
                }
            }
        }


        private IsOrNotEnum? dm_New;
        public IsOrNotEnum? DM_New
        {
            get { return dm_New; }
            set
            {
                // Every assignment, including the one in OnViewLoaded and a repeat of the same
                // value, raises change notifications and resets DMDate to now in UTC. Save does
                // not copy DMDate back to the patient.
                dm_New = value;
                RaisePropertyChanged("DM_New");
                this.DMDate = DateTime.Now.ToUniversalTime();
            }
        }

        private DateTime? dmDate;

        public DateTime? DMDate
        {
            get { return dmDate; }
            set
            {

                dmDate = value;
                RaisePropertyChanged("DMDate");
            }
        }

        private string _hisno;
        public string HisNo
        {
            get
            {
                return _hisno;
            }
            set
            {
                if (_hisno != value)
                {
                    _hisno = value;
                    OnPropertyChanged("HisNo");
                }
            }
        }

        private string _areaNo;
        public string AreaNo
        {
            get
            {
                return _areaNo;
            }
            set
            {
                if (_areaNo != value)
                {
                    _areaNo = value;
                    OnPropertyChanged("AreaNo");
                }
            }
        }

        private string _ESPass;
        public string ESPass
        {
            get
            {
                return _ESPass;
            }
            set
            {
                if (_ESPass != value)
                {
                    _ESPass = value;
                    OnPropertyChanged("ESPass");
                }
            }
        }

        private string _checkNo;
        public string CheckNo
        {
            get
            {
                return _checkNo;
            }
            set
            {
                if (_checkNo != value)
                {
                    _checkNo = value;
                    OnPropertyChanged("CheckNo");
                }
            }
        }


        private string _remark;
        public string Remark
        {
            get
            {
                return _remark;
            }
            set
            {
                if (_remark != value)
                {
                    _remark = value;
                    OnPropertyChanged("Remark");
                }
            }
        }

        private string _dsPatientUid;
        public string DsPatientUid
        {
            get
            {
                return _dsPatientUid;
            }
            set
            {
                if (_dsPatientUid != value)
                {
                    _dsPatientUid = value;
                    OnPropertyChanged("DsPatientUid");
                }
            }
        }
        #endregion

        private async void SavePatientAsync()
        {
            try
            {
                // Rejects the save only when both names are blank; either name alone is enough.
                if (string.IsNullOrWhiteSpace(FirstName) && string.IsNullOrWhiteSpace(LastName))
                {
                    ShowNotification(NotificationType.Warning, Telvevan.FSConnect.Localization.Resources.Label_PatientInfoIncomplete);
                    return;
                }
                // Only a loaded patient with a positive ID is updated. Otherwise the code goes
                // straight to the success message and Close(true) without calling the service.
                if (null != _payloadPatient && _payloadPatient.ID > 0)
                {
                    _payloadPatient.FirstName = this.FirstName;
                    _payloadPatient.LastName = this.LastName;
                    _payloadPatient.Code = this.Code;
                    // Only the date part is stored. For example, 1980-03-05 14:30 becomes
                    // 1980-03-05 00:00, which OnViewLoaded shows unconverted on the next edit
                    // because its time of day is zero.
                    _payloadPatient.DateOfBirth = this.BirthDate != null ? this.BirthDate.Value.Date : (DateTime?)null;
                    _payloadPatient.Height = this.Height;
                    _payloadPatient.Weight = this.Weight;
                    _payloadPatient.Gender = this.Gender;
                    _payloadPatient.Contact = this.Contact;

                    #region "挂号管理"
                    _payloadPatient.DM_New = this.DM_New;
                    _payloadPatient.HospitalCardNo = this.HisNo;
                    _payloadPatient.DsPatientUid = this.DsPatientUid;

                    _payloadPatient.Remark = this.Remark;
                    _payloadPatient.AeraCode = this.AreaNo;
                    _payloadPatient.CheckupPatientNo = this.CheckNo;

                    _payloadPatient.ESPass = this.ESPass;


                    #endregion

                    // The service receives the patient together with the current session ID as one
                    // tuple.
                    var parameters = Tuple.Create(_payloadPatient, UserInfo.SessionID);
                    var updateResult = await this._patientService.Update(parameters);
                    // When Update returns false, the error notification is shown and the dialog
                    // stays open, so the user can retry.
                    if (!updateResult)
                    {
                        this.ShowNotification(NotificationType.Error, Telvevan.FSConnect.Localization.Resources.Label_PatientUpdateFailed);

                        return;
                    }
                }
                ShowMessage(Telvevan.FSConnect.Localization.Resources.Save_Succeed);
                ViewContainer.Close(true);
            }
            catch (Exception ex)
            {
                // The method is async void, so exceptions must be caught here. They are shown to
                // the user and the dialog closes with false.
                _messageService.ShowExceptionMessage(ex);
                ViewContainer.Close(false);
            }

        }
    }
}

/*
 * Backs a patient form that either creates a new patient or edits one passed in as the view
 * payload. When the view loads, a Patient payload is cloned and its values are copied into the
 * bindable properties. The clone's ID later decides whether a save updates or creates. The save
 * command requires a name and looks for another patient with the same name, gender and code,
 * letting the user pick that one instead. It then updates or creates through the patient service,
 * writes an audit entry, and closes the view with the resulting patient as payload; an exception
 * closes it with false.
 */
namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    using Telvevan.Core;
    using Telvevan.Core.Data;
    using Telvevan.Core.Presentation;
    using Telvevan.FibroViewLite.Client;
    using System;
    using System.Linq;

    public class CreatePatientViewModel : ViewModelBase
    {
        private IPatientClientService _patientService;
        private IUserManager _userManager;
        /// <summary>
        /// Set only in OnViewLoaded from a Patient payload; an ID above zero puts the save into
        /// edit mode, and this object is the one modified and sent to Update.
        /// </summary>
        private Patient _payloadPatient;
        private DateTime? _birthDate;
        private string _firstName;
        private string _lastName;
        private string _code;
        private string _contact;
        private string _remark;
        /// <summary>
        /// Holds the weight already rounded to one decimal by the Weight setter.
        /// </summary>
        private double _weight;
        private double _height;
        private Gender _gender;
        #region 表单
        /// <summary>
        /// Stays null when the form opens without a Patient payload; a payload without a value sets
        /// it to NO.
        /// </summary>
        private IsOrNotEnum? dm_New;


        #endregion

        public CreatePatientViewModel(IServiceContainer scope) : base(scope)
        {
            this._patientService = scope.Resolve<IPatientClientService>();
            this._userManager = scope.Resolve<IUserManager>();

            // The command runs the async void save, so its exceptions are handled only by the
            // catch inside that method.
            this.SavePatientCommand = new RelayCommand(this.SavePatientAsync);
        }

        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();

            // Only a Patient payload fills the form; any other payload leaves strings null, weight
            // and height at 0 and gender at its default.
            if (this.ViewContainer.Payload is Patient)
            {
                var payloadPatient = this.ViewContainer.Payload as Patient;
                if (payloadPatient != null)
                {
                    this._payloadPatient = (Patient)payloadPatient.Clone();
                    // FirstName and Code are copied only when non-empty, so an empty stored value
                    // leaves the field null; LastName, Contact and Remark are copied even when
                    // null.
                    if (!string.IsNullOrEmpty(this._payloadPatient.FirstName))
                    {
                        this.FirstName = this._payloadPatient.FirstName;
                    }
                    this.LastName = this._payloadPatient.LastName;
                    if (!string.IsNullOrEmpty(this._payloadPatient.Code))
                    {
                        this.Code = this._payloadPatient.Code;
                    }
                    this.Contact = this._payloadPatient.Contact;
                    this.Remark = this._payloadPatient.Remark;
                    if (this._payloadPatient.DateOfBirth != null)
                    {
                        // Stored dates of birth are shown as stored, without time zone
                        // conversion; on save only the date part is kept.
                        this.BirthDate = this._payloadPatient.DateOfBirth.Value;
                    }

                    if (this._payloadPatient.Gender != null)
                    {
                        this.Gender =this._payloadPatient.Gender.Value;
                    }

                    if (this._payloadPatient.Height != null)
                    {
                        this.Height = this._payloadPatient.Height.Value;
                    }

                    if (this._payloadPatient.Weight != null)
                    {
                        this.Weight = this._payloadPatient.Weight.Value;
                    }
                    // A patient without a DM_New value is shown as NO, so saving it writes NO
                    // rather than null.
                    if (this._payloadPatient.DM_New != null)
                    {
                        this.DM_New = this._payloadPatient.DM_New;
                    }
                    else {
                        this.DM_New = IsOrNotEnum.NO;
                    }
                }
            }

            // Runs after the fields are filled so bindings and the save command's enabled state
            // reflect the loaded patient.
            this.OnPropertyChanged("ChildWindow");
            this.SavePatientCommand.RaiseCanExecuteChanged();
        }

        public RelayCommand SavePatientCommand { get; }

        public DateTime? BirthDate
        {
            get
            {
                return this._birthDate;
            }
            set
            {
                // Every setter here raises a change notification only when the value differs, so
                // reassigning the same value during load causes no update.
                if (this._birthDate != value)
                {
                    this._birthDate = value;
                    this.OnPropertyChanged("BirthDate");
                }
            }
        }

        public string FirstName
        {
            get
            {
                return this._firstName;
            }
            set
            {
                if (this._firstName != value)
                {
                    this._firstName = value;
                    this.OnPropertyChanged("FirstName");
                }
            }
        }

        public string LastName
        {
            get
            {
                return this._lastName;
            }
            set
            {
                if (this._lastName != value)
                {
                    this._lastName = value;
                    this.OnPropertyChanged("LastName");
                }
            }
        }

        public string Code
        {
            get
            {
                return this._code;
            }
            set
            {
                if (this._code != value)
                {
                    this._code = value;
                    this.OnPropertyChanged("Code");
                }
            }
        }

        public string Remark
        {
            get
            {
                return this._remark;
            }
            set
            {
                if (this._remark != value)
                {
                    this._remark = value;
                    this.OnPropertyChanged("Remark");
                }
            }
        }

        public string Contact
        {
            get
            {
                return this._contact;
            }
            set
            {
                if (this._contact != value)
                {
                    this._contact = value;
                    this.OnPropertyChanged("Contact");
                }
            }
        }

        public double Weight
        {
            get
            {
                return this._weight;
            }
            set
            {
                // The comparison uses the rounded value, so entering 70.04 over a stored 70.0
                // rounds to 70.0 and raises no notification, while 65.47 becomes 65.5.
                double result = Math.Round(value, 1);
                if (this._weight != result)
                {
                    this._weight = result;
                    this.OnPropertyChanged("Weight");
                }
            }
        }

        public double Height
        {
            get
            {
                return this._height;
            }
            set
            {
                // Height is stored as entered, without the rounding Weight gets.
                if (this._height != value)
                {
                    this._height = value;
                    this.OnPropertyChanged("Height");
                }
            }
        }

        public Gender Gender
        {
            get
            {
                return this._gender;
            }
            set
            {
                if (this._gender != value)
                {
                    this._gender = value;
                    this.OnPropertyChanged("Gender");
                }
            }
        }

        public IsOrNotEnum? DM_New
        {
            get { return this.dm_New; }
            // Uses the base class SetProperty, unlike the other properties, which compare and
            // notify by hand.
            set { this.SetProperty(ref dm_New, value); }
        }

        //用平台患者服务创建患者
        private async void SavePatientAsync()
        {
            try
            {
                // One name is enough; the warning and early return only happen when both first and
                // last name are null, empty or whitespace.
                if (string.IsNullOrWhiteSpace(this.FirstName) && string.IsNullOrWhiteSpace(this.LastName))
                {
                    this.ShowNotification(NotificationType.Warning, Telvevan.FSConnect.Localization.Resources.Label_PatientInfoIncomplete);
                    return;
                }

                // 查询数据库中是否已有相同姓名，code，性别的患者
                this._log.Info("开查询患者是否存在");
                // The match uses name, gender and code with missing values taken as empty strings,
                // as they are stored on create; when editing, the patient itself is left out.
                var firstName = this.FirstName ?? string.Empty;
                var lastName = this.LastName ?? string.Empty;
                var code = this.Code ?? string.Empty;
                var gender = this.Gender;
                // A new patient gives 0 here, so the filter leaves out only records whose ID is 0.
                var editingId = this._payloadPatient?.ID ?? 0;
                // Only the first match is used when several stored patients share the same name,
                // gender and code.
                var patient = (await this._patientService?.Query(p => p.FirstName == firstName && p.Gender == gender && p.LastName == lastName && p.Code == code && p.ID != editingId)).FirstOrDefault();
                if (patient != null)
                {
                    this._log.Info("患者存在");
                    // Yes closes with the existing patient as payload and saves nothing, Cancel
                    // returns with the form still open, and No falls through to save the entered
                    // data anyway.
                    var result = CustomMessageBox.Show(string.Format(Telvevan.FSConnect.Localization.Resources.Message_Existed_Patient, $"{patient?.FullName} {patient.Code}"), string.Empty, System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Information);
                    if(result == System.Windows.MessageBoxResult.Yes)
                    {
                        this.ViewContainer.Payload = patient;
                        this.ViewContainer.Close(true);
                        return;
                    }
                    else if(result == System.Windows.MessageBoxResult.Cancel)
                    {
                        return;
                    }
                }

                // This log line records that a save is starting, without the entered fields.
                this._log.Info("保存患者信息");


                //使用FVL标准服务创建
                var createPatient = new Patient()
                {
                    FirstName = this.FirstName ?? string.Empty,
                    LastName = this.LastName ?? string.Empty,
                    Gender = this.Gender,
                    Code = this.Code ?? string.Empty,
                    Weight = this.Weight,
                    Height = this.Height,
                    Contact = this.Contact,
                };
                // Only the date part is stored, so 1980-05-03 14:30 becomes 1980-05-03 00:00; a
                // null birth date stays null.
                createPatient.DateOfBirth = this.BirthDate?.Date;
                createPatient.Remark = this.Remark;
                // This new object is used as-is only on create; in edit mode it is replaced by the
                // updated payload patient when the update succeeds.
                createPatient.DM_New = this.DM_New;


                // 如果是编辑的话使用原生服务实现
                if (this._payloadPatient?.ID > 0)
                {
                    // Unlike the create path, the values are written unchanged here, so a null
                    // first name, last name or code is stored as null rather than an empty string.
                    this._payloadPatient.FirstName = this.FirstName;
                    this._payloadPatient.LastName = this.LastName;
                    this._payloadPatient.Code = this.Code;
                    this._payloadPatient.DateOfBirth = this.BirthDate?.Date;
                    this._payloadPatient.Height = this.Height;
                    this._payloadPatient.Weight = this.Weight;
                    this._payloadPatient.Gender = this.Gender;
                    this._payloadPatient.Contact = this.Contact;
                    this._payloadPatient.Remark = this.Remark;
                    this._payloadPatient.DM_New = this.DM_New;
                    // The update call is sent the edited clone, which keeps its ID, together with
                    // the session ID.
                    var tuple = new Tuple<Patient, string>(this._payloadPatient, Telvevan.Core.UserInfo.SessionID);
                    // Update reports success as a bool rather than by returning a patient.
                    bool isSucceed = await this._patientService.Update(tuple);

                    // The audit entry is written for both outcomes before the result is checked.
                    await this._userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "患者管理",
                        Operate = $"编辑一条患者信息,记录ID:{this._payloadPatient.ID},患者姓名:{this.FirstName}{this.LastName}",
                        Result = isSucceed ? "成功" : "失败"
                    });
                    if (isSucceed)
                    {
                        createPatient = this._payloadPatient;
                    }
                    else
                    {
                        // A failed update shows an error and returns with the form still open, so
                        // the user can retry.
                        this.ShowNotification(NotificationType.Error, "Patient update failed.");
                        return;
                    }
                }
                else
                {
                    // 调用平台患者服务的创建患者信息的方法,FVL标准添加方法,添加到数据平台
                    var createdPatient = await this._patientService.Create(createPatient);
                    // From here the payload handed back is whatever object the service returned,
                    // not the one built above.
                    createPatient = createdPatient;
                    // The audit result counts as success only when Create returned a patient with
                    // an ID above zero.
                    await this._userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "患者管理",
                        Operate = $"新增一条患者信息,记录ID:{createdPatient.ID},患者姓名:{this.FirstName}{this.LastName}",
                        Result = createdPatient != null && createdPatient.ID > 0 ? "成功" : "失败"
                    });
                }

                // On create, the success message and the close follow whatever Create returned;
                // only the audit entry checks the ID.
                this.ShowMessage(Telvevan.FSConnect.Localization.Resources.Save_Succeed);
                // Setting the payload before Close(true) is how the caller receives the saved or
                // updated patient.
                this.ViewContainer.Payload = createPatient;
                this.ViewContainer.Close(true);
            }
            catch (Exception exception)
            {
                // Any exception, from the duplicate query, either service call or the audit log,
                // is logged and shown, and the view closes with false.
                this._log.Error(exception);
                this._messageService.ShowExceptionMessage(exception);
                this.ViewContainer.Close(false);
            }
        }
    }
}

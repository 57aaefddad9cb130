/*
 * Wraps one exam and its patient for binding in the desktop UI. The constructor keeps the exam it
 * receives in _original and edits a Clone() of it, taking the patient from the argument or else
 * from the exam. Most properties read the patient's value first and fall back to the exam's own
 * copy. Setters write through to the patient or the cloned exam and raise change notifications,
 * often including IsDirty. IsDirty compares current values with the snapshot that
 * ResetObservableFields stores in _observedFields, and SetCapStiffnessIndication turns raw CAP and
 * stiffness numbers into display strings. Update and UpdatePatient swap in new data and renotify
 * bindings, and patient scores load asynchronously through IScoreMedicalService behind a cache.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Enums;
using Telvevan.Core.Helpers;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FSConnect.Localization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Patient = Telvevan.Core.Data.Patient;
namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class ExamViewModel : ViewModelBase
    {
        private readonly IScoreMedicalService _scoreMedicalService;
        /// <summary>
        /// Set once in the constructor; decides whether InitScoreResults calls the score service or
        /// leaves an empty list.
        /// </summary>
        private bool _isScore;
        bool _isChecked = false;
        bool _isSelected = false;
        private string _physicianCode;
        /// <summary>
        /// The exam passed to the constructor; no shown member writes to it afterwards.
        /// </summary>
        private Exam _original;
        /// <summary>
        /// Working copy that almost every property reads and writes; it starts as a Clone() of
        /// _original, and Update replaces it with the exam it receives.
        /// </summary>
        public Exam _exam;
        private IChildWindowService _childWindowService;
        private Patient _patient;
        private Worklist _worklist;
        private HistoricalExamChartViewModel _chartViewModel;
        private string patientName;
        private DateTime? patientTsdDatetime;
        private DateTime? dmDate;
        private string checkUpPatientNo;
        /// <summary>
        /// Snapshot of tracked values keyed by property name, filled by ResetObservableFields and
        /// read by IsObservableFieldChanged to work out IsDirty.
        /// </summary>
        public readonly IDictionary<string, object> _observedFields = new Dictionary<string, object>();
        private string _device;
        private string patientCode;
        private string[] reportIndication;
        public ExamViewModel(IServiceContainer scope, Exam exam, Patient patient = null, bool isScore = false) : base(scope)
        {
            _scoreMedicalService = scope.Resolve<IScoreMedicalService>();
            _isScore = isScore;
            _original = exam;
            // Setters write to this clone and never to _original directly.
            _exam = (Exam)_original.Clone();

            // An explicit patient argument wins over the exam's own Patient.
            _patient = patient ?? exam.Patient;
            // Taken once from the clone; Update does not refresh it, so GetPatientName keeps using
            // this worklist's patient.
            _worklist = _exam.Worklist;
            // CAP, Stiffness and the related strings are only filled here and in Update, so this
            // must run before any binding reads them.
            SetCapStiffnessIndication(_exam);
            // Runs after _patient and _worklist are set, because the snapshot reads patient-first
            // values such as Code, Height and Remark; taken earlier, it would hold exam-only
            // values and IsDirty would compare against them.
            ResetObservableFields();
            // Not awaited: the constructor returns before scores arrive, and InitScoreResults
            // raises ScoreResults when it finishes.
            InitScoreResults();
        }

        public string PatientName
        {
            get
            {
                // Recomputed on every read so it follows the current patient, worklist and name
                // style; a value given to the setter is replaced on the next read.
                patientName = GetPatientName(this.Patient, this.GetExam());
                return patientName;
            }
            set
            {
                SetProperty(ref patientName, value);
            }
        }
        public bool IsClinicalStudy {
            get {
                return _exam.IsClinicalStudy;
            }
        }
        public string Remark
        {
            get { return _patient?.Remark; }
            set
            {
                // Without a patient the value is dropped and no notification is raised.
                if (_patient != null)
                {
                    if (value != _patient?.Remark)
                    {
                        _patient.Remark = value;
                        IsPatientChanged = true;
                        OnPropertyChanged("Remark");
                        OnPropertyChanged("IsDirty");
                    }
                }
            }
        }

        public DateTime? Timestamp
        {
            get { return _exam.Timestamp; }
            set
            {
                _exam.Timestamp = value;
            }
        }

        public DateTime? PatientTsDatetime
        {
            get { return patientTsdDatetime; }
            set
            {
                SetProperty(ref patientTsdDatetime, value);
            }
        }

        public IsOrNotEnum? DM_New
        {
            // NA is returned when there is no patient or its DM_New has no value, so bindings
            // never get null from here.
            get { return (_patient?.DM_New.HasValue ?? false) ? _patient.DM_New : IsOrNotEnum.NA; }
            set
            {
                if (_patient != null)
                {
                    _patient.DM_New = value;
                }

                // IsDirty is raised even when no patient took the value.
                OnPropertyChanged("IsDirty");
                RaisePropertyChanged("DM_New");
            }
        }

        public DateTime? DMDate
        {
            get { return dmDate; }
            set
            {
                dmDate = value;
                RaisePropertyChanged("DMDate");
            }
        }

        public string USImages
        {
            get { return _exam.USImages; }
            set
            {
                // The notifications below are raised even when the value is unchanged.
                if (value != _exam.USImages)
                {
                    _exam.USImages = value;
                }
                OnPropertyChanged("USImages");
                OnPropertyChanged("IsDirty");
            }
        }

        public bool? IsDeleted {
            get {
                // A null flag reads as false.
                return _exam.IsDeleted ?? false;
            }
        }
        public bool IsPassed {
            get {
              
                    // Returns true as soon as any one of the checks below trips; non-liver exams,
                    // and liver exams where no check trips, return false.
                    if(_exam.Organ!=Organ.Liver) {
                        return false;
                    }
                    // Several checks below apply only when this cached flag is true.
                    var isObbeVik = Telvevan.Core.FSCache.Get<bool>("IsObbeVik");
                    var lvProgress = 0;
                    var numberOfMeasureValid = 0;
                    var cap = 0;
                    // Starts at int.MaxValue so that, when the IQR-to-median ratio cannot be
                    // computed, the ratio check below returns true.
                    var skinDistanceMax =int.MaxValue;
                    var stiffnessValue=0;
                    // Enhanced progress is used when present. A non-enhanced exam with no progress
                    // counts as 100, while one whose IsEnhancedAlgorithm is true or null with no
                    // progress keeps 0 and trips the progress check.
                    if (_exam!=null&&_exam.EnhancedCapProgress != null)
                    {
                        lvProgress = (int)_exam?.EnhancedCapProgress;
                    }
                    else {
                        if (_exam.IsEnhancedAlgorithm == false && _exam?.EnhancedCapProgress == null)
                            lvProgress = 100;
                    }
                    // The enhanced CAP mean is used only for enhanced exams; otherwise the CAP
                    // median, and 0 when neither applies.
                    if (_exam.EnhancedCapMean != null && _exam.IsEnhancedAlgorithm == true)
                    {
                        cap = (int)_exam.EnhancedCapMean;
                  }
                    else if (_exam.CAPMedian != null)
                    {
                        cap = (int)_exam.CAPMedian;
                    }
                    numberOfMeasureValid = (int)_exam.NumberOfMeasureValid;

                    // Parses the display strings built by SetCapStiffnessIndication; when they
                    // hold "-" the parse fails and leaves 0.
                    double.TryParse(Stiffness, out var stiffness);
                    double.TryParse(StiffnessIQR, out var stiffnessIqr);
                    // Tenths as an integer: a Stiffness of "75.0" gives 750, which meets the 750
                    // threshold below.
                    stiffnessValue = (int)(stiffness * 10);
                    // Ratio as a truncated percentage: median 8.0 with IQR 2.6 gives 32, which is
                    // above 30, so the check below returns true; IQR 2.0 gives 25 and passes.
                    if (stiffness > 0 && stiffnessIqr >= 0 && StiffnessIQR != null) {
                        skinDistanceMax = (int)((stiffnessIqr / stiffness) * 100);
                     }

                // Progress below 100 trips for any device; a CAP at or above 400, or at or below
                // 0, trips only with IsObbeVik.
                if (lvProgress < 100|| (cap >=400&&isObbeVik) || (cap <= 0 && isObbeVik))
                        return true;

                    // Fewer than 10 valid measurements trips the check.
                    if (numberOfMeasureValid < 10)
                        return true;


                    if (skinDistanceMax >30)
                        return true;

                    if (stiffnessValue>=750 && isObbeVik)
                        return true;

                    if (string.IsNullOrEmpty(Stiffness)&&isObbeVik)
                    return true;
                return false;
            }
        }

        public string CheckUpPatientNo
        {
            get
            {
                return _exam.Worklist?.CheckupPatientNo;
            }
            set
            {
                // Without a worklist the number is not stored, but CheckUpPatientNo is still
                // raised.
                if (_exam.Worklist != null)
                {

                    _exam.Worklist.CheckupPatientNo = value;

                    OnPropertyChanged("IsDirty");
                }
                OnPropertyChanged("CheckUpPatientNo");
            }
           
        }

        public String Institution
        {
            get
            {
                return this._exam.InstitutionName;
            }

            set
            {
                this._exam.InstitutionName = value;
                OnPropertyChanged("Institution");
                OnPropertyChanged("IsDirty");
            }

        }

        public IntercostaleSpace? IntercostaleSpace
        {
            get
            {
                return this._exam.IntercostaleSpace;
            }

            set
            {
                this._exam.IntercostaleSpace = value;
                OnPropertyChanged("IntercostaleSpace");
                OnPropertyChanged("IsDirty");
            }

        }

        /// <summary>
        /// Reads and writes the same exam field as ReferringPhysician, but this setter does not
        /// raise IsDirty.
        /// </summary>
        public String Physician
        {
            get
            {
                return this._exam.ReferringPhysician;
            }

            set
            {
                this._exam.ReferringPhysician = value;
                OnPropertyChanged("Physician");
            }
        }

        public string PhysicianCode
        {
            // Held only in this view model; no shown member writes it to the exam.
            get { return _physicianCode; }
            set
            {
                _physicianCode = value;
                OnPropertyChanged("PhysicianCode");
            }
        }


        public string Name
        {
            get
            {
                // Clinical-study exams show the study code and subject instead of a name:
                // StudyCode S1 and SubjectId 7 give [S1]-7.
                if (_exam.IsClinicalStudy) {
                    return "["+_exam.StudyCode+"]"+"-"+_exam.SubjectId;
                }
                // Each part prefers the patient and falls back to the exam; Trim removes the
                // joining space when one part is missing.
                return ((Patient?.LastName ?? _exam.LastName) +" "+(Patient?.FirstName?? _exam.FirstName)).Trim();
            }
           
            }

        public string Device
        {
            // The exam's serial number when it is non-empty, else the _device field.
            get { return !string.IsNullOrEmpty(_exam.DeviceSerialNumber) ? _exam.DeviceSerialNumber : _device; }
        }

        /// <summary>
        /// CAP and the four strings below are display text, set only in SetCapStiffnessIndication.
        /// </summary>
        public String CAP
        {
            get;
            private set;
        }
        public String CAPc
        {
            get;
            private set;
        }
        public String CAPIQR
        {
            get;
            private set;
        }
        public String CAPLEVEL
        {
            get;
            private set;
        }
        public String CAPSD
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns the working copy, not _original.
        /// </summary>
        internal Exam GetExam()
        {
            return _exam;
        }

        public String UID
        {
            get
            {
                return _exam.ExamUID;
            }
        }

        /// <summary>
        /// Consent flags the report screen sets from the patient's age when the exam is selected.
        /// </summary>
        public ExamFlags? Flags { get; set; }

        /// <summary>
        /// Default ultrasound and elastography comments of the report screen (single elastic image mode).
        /// </summary>
        public string UltrasoundComment { get; set; }

        public string ElasticComment { get; set; }

        /// <summary>
        /// The exam's data; an exam of an ObbeVik device is an ObbeVikExamData.
        /// </summary>
        public Exam ExamData => _exam;

        public String PatientFirstname
        {
            get
            {
                return Patient?.FirstName ?? _exam.FirstName;
            }
        }

        public String PatientLasName
        {
            get
            {
                return Patient?.LastName ?? _exam.LastName;
            }
        }

        public String PatientCode
        {
            get
            {
                // Like PatientName, recomputed on read, so a value from the setter lasts only
                // until the next read.
                patientCode = Patient?.Code ?? _exam.Code;
                return patientCode;
            }
            set
            {
                this.SetProperty(ref patientCode, value);
            }
        }

        public DateTime? ExamTime
        {
            get
            {
                // ToLocalTime treats a value whose Kind is Unspecified as UTC.
                return _exam.Date?.ToLocalTime();
            }
        }

        public string ExamTimeLocal
        {
            get
            {
                return _exam.Date?.ToLocalTime().ToString();
            }
        }

        /// <summary>
        /// The three stiffness strings use one decimal place, or hold "-" when the median is not
        /// above zero.
        /// </summary>
        public String Stiffness
        {
            get;
            private set;
        }

        public String StiffnessIQR
        {
            get;
            private set;
        }

        public String StiffnessIQRToMedian
        {
            get;
            private set;
        }

        /// <summary>
        /// Replaces the working copy with the given exam as is, without cloning, then rebuilds the
        /// display strings and renotifies. The _observedFields snapshot is left unchanged, so
        /// IsDirty still compares against the values recorded earlier.
        /// </summary>
        public void Update(Exam exam,Patient p)
        {
            _exam = exam;

            SetCapStiffnessIndication(_exam);
            RaisePropertyChanged("Indication");
            RaisePropertyChanged("Stiffness");
            RaisePropertyChanged("CAP");
            RaisePropertyChanged("ExamTime");
            RaisePropertyChanged("ShowFASTScore");
            RaisePropertyChanged("FASTScore");
            // Runs last so the patient notifications see the new exam, whose PatientId it
            // overwrites from p.
            this.UpdatePatient(p);
        }

        private void SetCapStiffnessIndication(Exam exam)
        {
            // A null median compares as false, so null and zero both count as missing stiffness.
            bool stiffnessExist = exam.StiffnessMedian>0d;
            // Only true selects the enhanced values; false and null both take the median branch.
            if (exam.IsEnhancedAlgorithm == true)
            {
                CAP = exam.EnhancedCapMean?.ToString();
                CAPc = exam.EnhancedCapMean?.ToString();
                CAPSD = exam.EnhancedCapSD?.ToString();
                CAPLEVEL = exam.EnhancedCapProgress?.ToString();
            }
            else
            {
                CAP = exam.CAPMedian?.ToString();
                CAPIQR = exam.CAPIQR?.ToString();
            }
         
            // CAP counts as missing when it is empty or exactly "0"; the branch below then shows
            // "-" for CAP, CAPIQR and CAPSD.
            bool capExist = !string.IsNullOrEmpty(CAP) && CAP != "0";


            // F1 formats with one decimal in the current culture, so 6.04 becomes 6.0.
            Stiffness = exam.StiffnessMedian?.ToString("F1");
            StiffnessIQR = exam.StiffnessIQR?.ToString("F1");
            StiffnessIQRToMedian = "0%";
            if (exam.StiffnessMedian > 0d && exam.StiffnessIQR>0d)
            {
                // Both values are rounded to one decimal before dividing, matching the shown
                // strings: IQR 1.24 and median 6.0 give 1.2 / 6.0 = 0.2, which P0 shows as 20% in
                // the en-US culture.
                StiffnessIQRToMedian = (Math.Round(exam.StiffnessIQR.Value, 1) / Math.Round(exam.StiffnessMedian.Value, 1)).ToString("P0");
            }

            // These run after formatting, so "-" overwrites any value set above.
            if (!capExist)
            {
                CAP = "-";
                CAPIQR = "-";
                CAPSD = "-";
            }
            if (!stiffnessExist)
            {
                Stiffness = "-";
                StiffnessIQR = "-";
                StiffnessIQRToMedian = "-";
            }

        }
        /// <summary>
        /// Clinical-study exams show only the subject id, or an empty string when it is null.
        /// Otherwise the first and last names are each taken from the worklist patient, then the
        /// given patient, then the exam, and are formatted in the order set by the PersonNameStyle
        /// configuration value.
        /// </summary>
        public String GetPatientName(Patient patient, Exam exam)
        {
            if (exam.IsClinicalStudy)
            {
                return exam.SubjectId ?? "";
            }
            else {
          
            
            var nameOrder = this._configuration.GetEnumValue<PersonNameStyle>("PersonNameStyle");
            string firstName = _worklist?.Patient?.FirstName ?? patient?.FirstName ?? exam?.FirstName;
            string lastName = _worklist?.Patient?.LastName ?? patient?.LastName ?? exam?.LastName;
            return PersonNameFormatter.Format(firstName, lastName, nameOrder);
            }
        }
        public string ValidMeasurements
        {
            get
            {
                // Interpolation turns a null count into an empty string.
                return $"{_exam.NumberOfMeasureValid}";
            }
        }

        public string TotalMeasurements
        {
            get
            {
                return $"{_exam.NumberOfMeasureTotal}";
            }
        }

        public string ExamType
        {
            get
            {
                return $"{_exam.ExamType}";
            }
        }
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged("IsChecked");
                }
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Selecting also checks and deselecting also unchecks, but checking does not
                // select.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                    IsChecked = IsSelected;
                }
            }
        }

        public bool IsSpleenExam
        {
            get
            {
                // Either the organ or the spleen-stiffness exam type marks the exam as a spleen
                // exam.
                return _exam.Organ == Organ.Spleen || _exam.ExamType == Telvevan.Core.Data.ExamType.GetSpleenStiffness;
            }
        }

        public bool ShowFASTScore
        {
            get
            {
                // Needs an exam type other than spleen stiffness and both configuration flags,
                // CanEnableScores and EnableScores, set to true.
                return !(_exam.ExamType == Telvevan.Core.Data.ExamType.GetSpleenStiffness) && _configuration.GetValue<bool>("CanEnableScores") && _configuration.GetValue<bool>("EnableScores");
            }
        }

        public bool IsCAPVisible
        {
            get
            {
                // CAP is hidden for spleen exams.
                return !IsSpleenExam;
            }
        }

        public string CAPTitle
        {
            get
            {
                // The labels match SetCapStiffnessIndication: enhanced exams fill CAPSD and show
                // mean and SD labels, while the others fill CAPIQR and show CAP and IQR labels.
                if (_exam.IsEnhancedAlgorithm != true)
                {
                    return Telvevan.FSConnect.Localization.Resources.ExamInfoPane_Label_CAP;
                }
                else {
                    return Telvevan.FSConnect.Localization.Resources.ExamInfoPane_Label_CAPMean;
                }
            }
        }
        public string CAPSubTitle
        {
            get
            {
                if (_exam.IsEnhancedAlgorithm != true)
                {
                    return Telvevan.FSConnect.Localization.Resources.ExamInfoPane_Label_IQR;
                }
                else { return Telvevan.FSConnect.Localization.Resources.ExamInfoPane_Label_SD; }
            }
        }

        public DateTime? DateOfBirth
        {
            get
            {
                // The patient's date wins; the exam's date is used only when the patient has none.
                var dateOfbirth = this.Patient?.DateOfBirth?.ToLocalTime() ?? null;
                if (dateOfbirth == null)
                {
                    dateOfbirth = _exam.DateOfBirth?.ToLocalTime();
                }
                return dateOfbirth;
            }
            set
            {
                // Without a patient the date is not stored and nothing is raised.
                if (Patient != null)
                {
                    Patient.DateOfBirth = value;
                    IsPatientChanged = true;
                    RaisePropertyChanged("DateOfBirth");
                    OnPropertyChanged("IsDirty");
                }
            }
        }

        public string DisplayAge
        {
            get {
                return GetAge();
            }
        }

        /// <summary>
        /// Returns null when there is no birth date; otherwise returns as text the number of whole
        /// years up to today's date taken in UTC.
        /// </summary>
        public string GetAge()
        {

            if (!DateOfBirth.HasValue)
                return null;

            DateTime birthDate = DateOfBirth.Value.Date;
            DateTime now = DateTime.UtcNow.Date;

            // Calculate the age.
            int age = now.Year - birthDate.Year;

            // Takes off a year until the birthday is reached: born on 15 June and checked on 14
            // June twenty-four calendar years later gives 24 minus 1, which is 23.
            if (now.Month < birthDate.Month || (now.Month == birthDate.Month && now.Day < birthDate.Day))
                age--;

            return age.ToString();
        }
        public Gender Gender
        {
            get
            {
                // Patient gender first, then the exam's, then NA.
                return Patient?.Gender ?? _exam.Gender ?? Gender.NA;
            }
            set
            {
                // Without a patient the value is not stored and nothing is raised.
                if (Patient != null)
                {
                    Patient.Gender = value;
                    OnPropertyChanged("IsDirty");
                    RaisePropertyChanged("Gender");
                }

            }
        }

        public double? Height
        {
            get
            {
                return Patient?.Height ?? _exam.Height;
            }

            set
            {
                // Compares with the current getter value, so assigning the value already shown
                // does nothing.
                if (Height != value)
                {
                    RaisePropertyChanged("Height");
                    SetHeight(value);
                    IsPatientChanged = true;
                    OnPropertyChanged("IsDirty");
                }
            }
        }

        private void SetHeight(double? val)
        {
            if (this.Patient == null)
            {
                // Without a patient the exam keeps only whole numbers: 172.6 is truncated to
                // 172.0, and null stays null.
                _exam.Height = (int?)val == null ? (double?)null : (double?)((int?)val ?? default(int));
            }
            else
            {
                // A patient keeps the full value.
                this.Patient.Height = val;
            }
        }

        private void SetWeight(double? val)
        {
            if (this.Patient == null)
            {
                // Truncates the same way as SetHeight: 72.9 is stored as 72.0 on the exam.
                _exam.Weight = (int?)val == null ? (double?)null : (double?)((int?)val ?? default(int));
            }

            else
            {
                this.Patient.Weight = val;
            }
        }

        public double? Weight
        {
            get
            {
                return NormalizeWeight(Patient?.Weight ?? _exam.Weight);
            }

            set
            {
                // Compared with the normalized getter value, so a stored 72500 and a new 72.5
                // count as equal.
                if (Weight != value)
                {
                    SetWeight(value);
                    IsPatientChanged = true;
                    RaisePropertyChanged("Weight");
                    OnPropertyChanged("IsDirty");
                }
            }
        }

        /// <summary>
        /// Values above 1000 are divided by 1000 and rounded to one decimal, so 72500 becomes 72.5;
        /// values of 1000 or less, and null, pass through unchanged.
        /// </summary>
        private double? NormalizeWeight(double? weight)
        {
            if (weight > 1000)
            {
                return Math.Round((double)(weight / 1000), 1);
            }

            return weight;
        }

        public string ContactNumberMask
        {
            get
            {
                // Masked form of ContactNumber for display, built by HidePartial.
                return HidePartial(ContactNumber);
            }
        }

        public string ContactNumber
        {
            get
            {
                return Patient?.Contact ?? _exam.ContactNumber;
            }
            set
            {
                // The number is stored only when there is a patient, and no notification is
                // raised.
                if (Patient != null)
                {
                    Patient.Contact = value;
                }
            }
        }
        /// <summary>
        /// Keeps the last four characters and pads on the left with '*' back to the full length, so
        /// 12345678 becomes ****5678. Strings shorter than four characters come back unchanged, and
        /// null or empty gives null.
        /// </summary>
        private static string HidePartial(string contactNumber)
        {
            if (String.IsNullOrEmpty(contactNumber))
            {
                return null;
            }
            int total = contactNumber.Length;

            if (total >= 4)
            {
                return contactNumber.Substring(total - 4).PadLeft(total, '*');
            }
            return contactNumber;
        }

        /// <summary>
        /// Records the current values of the tracked properties as the baseline IsDirty compares
        /// against, and clears IsPatientChanged.
        /// </summary>
        public void ResetObservableFields()
        {
            // Clearing first lets the method run again, since Add throws on a key that is already
            // present.
            _observedFields.Clear();
            _observedFields.Add("Comments", Comments);
            _observedFields.Add("OutPatientCode", OutPatientCode);
            _observedFields.Add("InPatientCode", InPatientCode);
            _observedFields.Add("BedCode", BedCode);
            _observedFields.Add("ApplyDept", ApplyDept);
            _observedFields.Add("ExamDept", ExamDept);
            _observedFields.Add("Indication", Indication);
            _observedFields.Add("Operator", Operator);
            _observedFields.Add("CheckUpPatientNo", CheckUpPatientNo);
            _observedFields.Add("ReferringPhysician", ReferringPhysician);
            _observedFields.Add("USImages", USImages);
            _observedFields.Add("AST", AST);
            _observedFields.Add("ASTDate", ASTDate);
            _observedFields.Add("Code", Code);
            _observedFields.Add("DateOfBirth", DateOfBirth);
            _observedFields.Add("Height", Height);
            _observedFields.Add("Weight", Weight);
            _observedFields.Add("Remark", Remark);
            _observedFields.Add("Institution", Institution);
            _observedFields.Add("Gender", Gender);
            _observedFields.Add("DM_New", DM_New);
            // CheckDoctor and CheckDoctorNo are recorded here, but IsDirty does not compare them.
            _observedFields.Add("CheckDoctor", CheckDoctor);
            _observedFields.Add("CheckDoctorNo", CheckDoctorNo);
            IsPatientChanged = false;
        }

        /// <summary>
        /// A key missing from the snapshot counts as unchanged. Null becomes string.Empty on both
        /// sides, so a recorded null and a current empty string are equal. Equals compares boxed
        /// values by value, so a Height of 170.0 matches a recorded 170.0.
        /// </summary>
        bool IsObservableFieldChanged(string key, object value)
        {
            if (_observedFields.ContainsKey(key))
            {
                return !Equals(_observedFields[key] ?? string.Empty, value ?? string.Empty);
            }

            return false;
        }

        public bool IsDirty
        {
            get
            {
                // Stops at the first changed field. IntercostaleSpace has no snapshot entry, so
                // its check returns false.
                return IsObservableFieldChanged("Comments", Comments)
                    || IsObservableFieldChanged("OutPatientCode", OutPatientCode)
                    || IsObservableFieldChanged("InPatientCode", InPatientCode)
                    || IsObservableFieldChanged("BedCode", BedCode)
                    || IsObservableFieldChanged("ApplyDept", ApplyDept)
                    || IsObservableFieldChanged("ExamDept", ExamDept)
                    || IsObservableFieldChanged("Indication", Indication)
                    || IsObservableFieldChanged("ReferringPhysician", ReferringPhysician)
                     || IsObservableFieldChanged("Operator", Operator)
                      || IsObservableFieldChanged("CheckUpPatientNo", CheckUpPatientNo)
                    || IsObservableFieldChanged("USImages", USImages)
                    || IsObservableFieldChanged("AST", AST)
                    || IsObservableFieldChanged("ASTDate", ASTDate)
                    || IsObservableFieldChanged("Code", Code)
                    || IsObservableFieldChanged("Gender", Gender)
                    || IsObservableFieldChanged("DateOfBirth", DateOfBirth)
                    || IsObservableFieldChanged("Height", Height)
                    || IsObservableFieldChanged("Weight", Weight)
                    || IsObservableFieldChanged("Remark", Remark)
                    || IsObservableFieldChanged("DM_New", DM_New)
                     || IsObservableFieldChanged("Institution", Institution)
                      || IsObservableFieldChanged("IntercostaleSpace", IntercostaleSpace);
            }
        }

        public string Comments
        {
            get { return _exam.Comments; }
            set
            {
                _exam.Comments = value;

                OnPropertyChanged("Comments");
                OnPropertyChanged("IsDirty");
            }
        }

        public String CheckDoctor
        {
            get { return _exam.CheckDoctor; }
            set
            {
                _exam.CheckDoctor = value;

                OnPropertyChanged("CheckDoctor");
                OnPropertyChanged("IsDirty");
            }
        }
        public String[] ReportIndication
        {
            // Null when the exam has no indication string; "a,b" gives two items.
            get { return _exam.ReportIndication?.Split(','); }
            set
            {
                // string.Join throws ArgumentNullException for a null array, so the value must not
                // be null.
                _exam.ReportIndication = string.Join(",",value);
                OnPropertyChanged("ReportIndication");
                OnPropertyChanged("IsDirty");
            }
        }

        public String CheckDoctorNo
        {
            get { return _exam.CheckDoctorNo; }
            set
            {
                _exam.CheckDoctorNo = value;

                OnPropertyChanged("CheckDoctorNo");
                OnPropertyChanged("IsDirty");
            }
        }

        public string OutPatientCode
        {
            get { return _exam.OutPatientCode; }
            set
            {
                _exam.OutPatientCode = value;
                OnPropertyChanged("OutPatientCode");
                OnPropertyChanged("IsDirty");
            }
        }

        public string Code
        {
            get { return _patient?.Code ?? _exam.Code; }
            set
            {
                // Written to the patient when one is present and always to the exam; only a
                // patient write sets IsPatientChanged.
                if (_patient != null)
                {
                    _patient.Code = value;
                    IsPatientChanged = true;
                }
                _exam.Code = value;
                RaisePropertyChanged("Code");
                OnPropertyChanged("IsDirty");
            }
        }

        public string InPatientCode
        {
            get { return _exam.InPatientCode; }
            set
            {
                _exam.InPatientCode = value;
                OnPropertyChanged("InPatientCode");
                OnPropertyChanged("IsDirty");
            }
        }

        public string BedCode
        {
            get { return _exam.BedCode; }
            set
            {
                _exam.BedCode = value;
                OnPropertyChanged("BedCode");
                OnPropertyChanged("IsDirty");
            }
        }

        public string ApplyDept
        {
            get { return _exam.ApplyDept; }
            set
            {
                _exam.ApplyDept = value;
                OnPropertyChanged("ApplyDept");
                OnPropertyChanged("IsDirty");
            }
        }

        public string ExamDept
        {
            get { return _exam.ExamDept; }
            set
            {
                _exam.ExamDept = value;
                OnPropertyChanged("ExamDept");
                OnPropertyChanged("IsDirty");
            }
        }


        public string ReferringPhysician
        {
            get { return _exam.ReferringPhysician; }
            set
            {
                _exam.ReferringPhysician = value;
                OnPropertyChanged("ReferringPhysician");
                OnPropertyChanged("IsDirty");
            }
        }

        public string Operator
        {
            get { return _exam.Operator; }
            set
            {
                _exam.Operator = value;
                OnPropertyChanged("Operator");
                OnPropertyChanged("IsDirty");
            }
        }

        public string Indication
        {
            get { return _exam.Indication; }
            set
            {
                _exam.Indication = value;
                OnPropertyChanged("Indication");
                OnPropertyChanged("IsDirty");
            }
        }
        public string Source
        {
            get { return _exam?.Source; }
        }

        public string ReferenceCode { get; set; }

        public string WorklistUid
        {
            get { return _exam.WorklistUid; }
        }


        public bool IsAssigned
        {
            get
            {
                return !string.IsNullOrEmpty(_exam.PatientId);
            }
            set
            {
                // The value comes from the exam's patient id, so an assignment only raises the notification.
                OnPropertyChanged("IsAssigned");
            }
        }

        public bool IsWorklistLinked
        {
            get
            {
                return !string.IsNullOrEmpty(_exam.WorklistUid);
            }
            set
            {
                // The value comes from the exam's worklist UID, so an assignment only raises the notification.
                OnPropertyChanged("IsWorklistLinked");
            }
        }

        public bool IsAssociatedWorkOrder
        {
            get
            {
                // Only an exam with a worklist UID, a worklist and a non-blank origin is tested,
                // and it counts as associated only when that origin equals the name of
                // WorkOrderOrigin.System. Every other case, including an exam with no worklist,
                // returns true.
                if (_exam.WorklistUid != null && _exam.Worklist != null) 
                {
                    if(!string.IsNullOrWhiteSpace(_exam.WorklistUid) && !string.IsNullOrWhiteSpace(_exam.Worklist.Origin))
                        return _exam.Worklist.Origin == Telvevan.Core.Data.Model.Enum.WorkOrderOrigin.System.ToString();
                    return true;
                }
                return true;
            }
        }

        // This field contains value of existing patient change.
        private bool _isPatientChanged;
        /// <summary>
        /// Set by patient-side setters such as Remark, Height and Weight, and cleared by
        /// ResetObservableFields; IsDirty does not read it.
        /// </summary>
        public bool IsPatientChanged
        {
            get { return _isPatientChanged; }
            set { _isPatientChanged = value; OnPropertyChanged("IsPatientChanged"); }
        }

        public string PatientId
        {
            get
            {
                return _exam.PatientId;
            }
        }

        public Patient Patient
        {
            get { return _patient; }
            set
            {
                SetProperty(ref _patient, value);
            }
        }

        public string InstitutionInfoFull
        {
            get
            {
                // The physician is added in parentheses only when set: institution A with
                // physician B gives A (B).
                String phyDisplayString = String.IsNullOrEmpty(Physician) ? String.Empty : " (" + Physician + ")";
                return Institution + phyDisplayString;
            }
        }

        public string DateOfBirthString
        {
            get {
                if (!DateOfBirth.HasValue)
                    return "";

                // D is the current culture's long date pattern.
                return DateOfBirth.Value.ToString("D");
            }
        }

        public string PatientBasicInfo
        {
            get
            {
                string a = PatientName;
                if (!string.IsNullOrEmpty(DateOfBirthString))
                {
                    // The name is followed by the gender description and the long date in
                    // parentheses; the date part is left out when there is no birth date.
                    return a + " (" + GetDisplayGender() + ", " + DateOfBirthString + ")";
                }
                return a + " (" + GetDisplayGender() + ")";
            }
        }

        public string DisplayGender
        {
            get
            {
                return GetDisplayGender();
            }

        }

        private string GetDisplayGender()
        {
            // Text comes from GetDescription on Gender, which falls back through the patient, the
            // exam and NA.
            return Gender.GetDescription();
        }

        /// <summary>
        /// Links the exam to the given patient, setting PatientId from its ID, or to null when
        /// payload is null, and raises the patient-dependent properties so bindings read them
        /// again.
        /// </summary>
        public void UpdatePatient(Patient payload)
        {
            _exam.PatientId = payload?.ID.ToString();
            this.Patient = payload;
            this.OnPropertyChanged("Patient");
            this.OnPropertyChanged("Weight");
            this.OnPropertyChanged("Height");
            this.OnPropertyChanged("Code");
            this.OnPropertyChanged("PatientBasicInfo");
            this.OnPropertyChanged("PatientId");
            this.OnPropertyChanged("InPatientCode");
            this.OnPropertyChanged("ReferringPhysician");
            this.OnPropertyChanged("IsAssigned");
            this.OnPropertyChanged("Remark");
            this.OnPropertyChanged("AST");
            this.OnPropertyChanged("ExamDept");
            this.OnPropertyChanged("ApplyDept");
            this.OnPropertyChanged("BedCode");
            this.OnPropertyChanged("IsWorklistLinked");
            this.OnPropertyChanged("ContactNumber");
            this.OnPropertyChanged("ContactNumberMask");
            this.OnPropertyChanged("DateOfBirth");
            this.OnPropertyChanged("PatientCode");
            this.OnPropertyChanged("PatientFirstName");
            this.OnPropertyChanged("PatientLasName");
            this.OnPropertyChanged("PatientName");
            this.OnPropertyChanged("Name");
            this.OnPropertyChanged("Gender");
            this.OnPropertyChanged("DisplayGender");
            this.OnPropertyChanged("DateOfBirthString");
            this.OnPropertyChanged("CheckupPatientNo");
        }

        /// <summary>
        /// PatientName is recomputed on read, so raising it is enough to apply a new
        /// PersonNameStyle.
        /// </summary>
        public void UpdateNameStyle() {
            this.OnPropertyChanged("PatientName");
        }

        public HistoricalExamChartViewModel ChartViewModel
        {
            get { return _chartViewModel; }
            set
            {
                _chartViewModel = value;
                OnPropertyChanged("ChartViewModel");
            }
        }
        private ReportStatus? _reportStatus;

        public ReportStatus? ReportStatus
        {
            get
            {
                // Refreshed from the exam on every read, so the setter compares against the last
                // value read or set.
                _reportStatus = _exam.ReportStatus;
                // A null status reads as Editing.
                return _reportStatus ?? global::Telvevan.Core.Data.ReportStatus.Editing;
            }
            set
            {
                if (_reportStatus != value)
                {
                    _reportStatus = value;
                    _exam.ReportStatus = value;
                    OnPropertyChanged("ReportStatus");
                }
            }
        }

        /// <summary>
        /// Notifications are raised only when the value differs.
        /// </summary>
        public int? AST
        {
            get { return _exam.Ast; }
            set
            {
                if (_exam.Ast != value)
                {
                    _exam.Ast = value;
                    OnPropertyChanged("AST");
                    OnPropertyChanged("IsDirty");
                }
            }
        }

        public DateTime? ASTDate
        {
            get { return _exam.AstDate; }
            set
            {
                if (_exam.AstDate != value)
                {
                    _exam.AstDate = value;
                    OnPropertyChanged("ASTDate");
                    OnPropertyChanged("IsDirty");
                }
            }
        }

        public double? FASTScore
        {
            get
            {
                // Null whenever ShowFASTScore is false, even if the exam has a score; the setter
                // stores the value either way.
                return ShowFASTScore ? _exam.Fast : null;
            }
            set
            {
                if (_exam.Fast != value)
                {
                    _exam.Fast = value;
                    RaisePropertyChanged("FASTScore");
                }
            }
        }
        private bool isExpanded;
        public bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                isExpanded = value;
                RaisePropertyChanged("IsExpanded");
            }
        }
        private IEnumerable<PatientScoreViewModel> scoreResults;
        public ObservableCollection<PatientScoreViewModel> ScoreResults
        {
            // Each read builds a new collection, so additions to the returned collection are not
            // kept. A null scoreResults, while the load is still running, gives an empty collection.
            get { return new ObservableCollection<PatientScoreViewModel>(scoreResults ?? Enumerable.Empty<PatientScoreViewModel>()); }
        }

        /// <summary>
        /// Loads scores only when the view model was built with isScore. Results are cached for 60
        /// minutes under PatientId_ExamUID, so patient 12 with exam UID abc uses the key 12_abc,
        /// and a cache hit skips the service call.
        /// </summary>
        private async Task InitScoreResults()
        {
            if (_isScore)
            {
                IsExpanded = false;
                var cacheKey = _exam.PatientId + "_" + _exam.ExamUID;
                if (FSCache.Contains(cacheKey))
                {
                    scoreResults = FSCache.Get<IEnumerable<PatientScoreViewModel>>(cacheKey);

                }
                else
                {
                    try
                    {
                        scoreResults = await _scoreMedicalService.GetPatientScore(_exam.PatientId.ToInt(), _exam.ExamUID);
                        FSCache.Set(cacheKey, scoreResults, TimeSpan.FromMinutes(60));
                    }
                    catch (Exception ex)
                    {
                        // A failed load is logged and leaves no scores; the line below supplies an
                        // empty list.
                        _log?.Error(ex.Message, ex);
                        scoreResults = null;
                    }
                }
            }
            // Leaves a list in place after loading, including when isScore is false.
            scoreResults = scoreResults ?? new List<PatientScoreViewModel>();
            // Raised after the await, so bindings that read the empty collection earlier pick up
            // the results.
            OnPropertyChanged("ScoreResults");

        }

        public String WorklistOrigin
        {
            // Null when there is no exam or no worklist.
            get { return this._exam?.Worklist?.Origin; }
        }
    }
}

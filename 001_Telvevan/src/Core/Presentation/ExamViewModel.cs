/*
 * Wraps one exam record and an optional patient for data binding, turning measurements into
 * display strings and reading each patient field from the patient first and from the exam's own
 * copy second. The constructor clones the exam, so Institution, Physician and Comments edits land
 * on the copy. Update swaps in a new exam instance as given, without cloning, raises change
 * notices for the exam-backed properties, then calls UpdatePatient, which rebinds the patient and
 * rewrites PatientId on that new exam. Patient setters write only when a patient is attached, and
 * the configured name style is read afresh whenever PatientName is evaluated.
 */
using Telvevan.Core.Data;
using Telvevan.Core.Enums;
using Telvevan.Core.Helpers;
using System;

namespace Telvevan.Core.Presentation
{
    public class ExamViewModel : ViewModelBase
    {
        private bool _isChecked;
        private bool _isSelected;
        private string _physicianCode;
        private readonly Exam _original;
        /// <summary>
        /// Working exam that every property reads and writes; after Update it is the caller's own
        /// instance.
        /// </summary>
        private Exam _exam;
        private Patient _patient;

        /// <summary>
        /// Formatted with the configured name style, while Name always joins last name, a space,
        /// then first name.
        /// </summary>
        public string PatientName => GetPatientName(Patient, GetExam());

        public ExamViewModel(IServiceContainer scope, Exam exam, Patient patient=null) : base(scope)
        {
            _original = exam;
            _exam = (Exam)_original.Clone();    //work on a copy of the exam
            _patient = patient ?? _exam.Patient; // use the given patient if any, otherwise the exam's one
        }

        public String Institution
        {
            get => _exam.InstitutionName;
            set
            {
                _exam.InstitutionName = value;
                OnPropertyChanged("Institution");
            }
        }
        public String Physician
        {
            get => _exam.ReferringPhysician;
            set
            {
                _exam.ReferringPhysician = value;
                OnPropertyChanged("Physician");
            }
        }
        public String PhysicianCode
        {
            get => _physicianCode;
            set
            {
                _physicianCode = value;
                OnPropertyChanged("PhysicianCode");
            }
        }

        /// <summary>
        /// Each part falls back on its own, so a patient with only a first name is shown with the
        /// exam's last name.
        /// </summary>
        public string Name => (Patient?.LastName ?? _exam.LastName) + " " + (Patient?.FirstName ?? _exam.FirstName);

        internal Exam GetExam() => _exam;

        public string UID => _exam.ExamUID;

        public string PatientFirstname => Patient?.FirstName ?? _exam.FirstName;

        public string PatientLasName => Patient?.LastName ?? _exam.LastName;

        public string PatientCode => Patient?.Code ?? _exam.Code;

        public DateTime? ExamTime
        {
            get
            {
                var dateTimeOffset = _exam.Date;
                // A null date stays null; otherwise the stored time is shifted to local time for
                // display.
                return dateTimeOffset?.ToLocalTime();
            }
        }
        /// <summary>
        /// A null value formats as an empty string and a zero as "0", so both end up empty.
        /// </summary>
        public string CAP => ConvertZeroToNull(string.Format("{0}", _exam.CAPMedian));

        private string ConvertZeroToNull(string value)
        {
            // Only these exact strings are blanked; "0.00" or "00" pass through unchanged.
            if (string.Equals(value,"0") || string.Equals(value, "0.0"))
            {
                return string.Empty;
            }
            return value;
        }

        public string CAPIQR => ConvertZeroToNull(string.Format("{0}", _exam.CAPIQR));

        /// <summary>
        /// f1 keeps one decimal, so 7.26 shows as "7.3" and anything below 0.05 becomes "0.0" and
        /// then empty.
        /// </summary>
        public string Stiffness => ConvertZeroToNull(string.Format("{0:f1}", _exam.StiffnessMedian));

        public string StiffnessIQR => ConvertZeroToNull(string.Format("{0:f1}", _exam.StiffnessIQR));

        public string StiffnessIQRToMedian => GetIQRToMedian(_exam.StiffnessMedian, _exam.StiffnessIQR);


        /// <summary>
        /// Also reads PhysicianCode, IsChecked and IsSelected as they were, since none of them
        /// comes from the exam.
        /// </summary>
        public void Update(Exam exam, Patient p)
        {
            _exam = exam;
            RaisePropertyChanged("Stiffness");
            RaisePropertyChanged("CAP");
            RaisePropertyChanged("ExamTime");
            RaisePropertyChanged("CAPIQR");
            RaisePropertyChanged("StiffnessIQR");
            RaisePropertyChanged("StiffnessIQRToMedian");
            RaisePropertyChanged("ValidMeasurements");
            RaisePropertyChanged("TotalMeasurements");
            RaisePropertyChanged("Operator");
            RaisePropertyChanged("Institution");
            RaisePropertyChanged("Physician");
            RaisePropertyChanged("InstitutionInfoFull");
            RaisePropertyChanged("ExamType");
            RaisePropertyChanged("IsSpleenExam");
            RaisePropertyChanged("UID");
            RaisePropertyChanged("Comments");
            RaisePropertyChanged("DeviceModel");
            RaisePropertyChanged("Source");
            // Overwrites the new exam's PatientId with p's ID, or with null when p is null.
            UpdatePatient(p);
        }

        /// <summary>
        /// Example: median 8.0 and IQR 1.0 give 0.125, rounded to 0.13 before P0 prints it as 13
        /// percent in the current culture's style.
        /// </summary>
        private static string GetIQRToMedian(double? median, double? iqr)
        {
            // A null IQR fails this lifted comparison and is caught by the HasValue check below.
            if (iqr == 0)
                return string.Empty;
            
            if (!median.HasValue || !iqr.HasValue)
                return string.Empty;

            string format = "{0:P0}";
            var result = (iqr / median);
            return string.Format(format, Math.Round((double) result, 2));
        }

        //gets patientName from patient if available, if not grab it from exam
        public string GetPatientName(Patient patient, Exam exam)
        {
            // Read on every call, so a style change shows once PatientName is raised again.
            var name = _configuration.GetEnumValue<PersonNameStyle>((KeyPath)"PersonNameStyle");
            var result = PersonNameFormatter.Format(patient?.FirstName, patient?.LastName, name);
            // Falls back to the exam's names when there is no patient or the patient's names
            // format to nothing.
            if (string.IsNullOrEmpty(result))
            {
                result = PersonNameFormatter.Format(exam?.FirstName, exam?.LastName, name);
            }
            return result ;
        }

        public string ValidMeasurements
        {
            get { return string.Format("{0}", _exam.NumberOfMeasureValid); }
        }


        public string TotalMeasurements
        {
            get { return string.Format("{0}", _exam.NumberOfMeasureTotal); }
        }


        public string Operator
        {
            get { return _exam.Operator ??  "" ; }
        }

        public string ExamType
        {
            get { return string.Format("{0}", _exam.ExamType); }
        }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Raising only on a real change keeps IsSelected's forced check from sending
                // repeat notices.
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged("IsChecked");
                }
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                    // Selecting a row always checks it. Deselecting leaves the checkbox as it is; it
                    // can only be cleared through IsChecked.
                    if (value)
                        IsChecked = true;
                }
            }
        }

        public bool IsSpleenExam
        {
            get
            {
                var examType = _exam.ExamType;
                return examType == Data.ExamType.Spleen;
            }
        }


        public DateTimeOffset? DateOfBirth
        {
            get
            {
                var dt = Patient?.DateOfBirth;
                // The patient's date wins; the exam's date is used only when there is no patient
                // or the patient has none.
                return dt ?? (DateTimeOffset?) _exam.DateOfBirth;
            }
            set
            {
                // The offset is dropped when stored; with no patient the value is discarded and
                // the exam's date still shows.
                if (Patient != null)
                    Patient.DateOfBirth = value?.DateTime;
            }
        }

        public Data.Gender Gender
        {
            get
            {
                var gender = Patient?.Gender;
                // Order of precedence is patient gender, then exam gender, then Undefined.
                return gender ?? (_exam.Gender ?? Data.Gender.Undefined);
            }
            set
            {
                if (Patient != null)
                    Patient.Gender = value;
            }
        }

        public string ContactNumberMask => HidePartial(ContactNumber);

        public bool IsFieldDirty { get; set; }

        public string ContactNumber
        {
            get => Patient?.Contact ?? _exam.ContactNumber;
            set
            {
                if (Patient != null)
                    Patient.Contact = value;
            }
        }
        /// <summary>
        /// Keeps the last four characters and stars the rest, e.g. "0612345678" becomes
        /// "******5678"; four characters or fewer come back whole.
        /// </summary>
        private static string HidePartial(string contactNumber)
        {
            if (string.IsNullOrEmpty(contactNumber))
                return null;

            var n = contactNumber.Length;
            // Math.Max stops the start index going negative for inputs shorter than four
            // characters.
            return contactNumber.Substring(Math.Max(0, n - 4)).PadLeft(n, '*');
        }

        public string Comments
        {
            get => _exam.Comments;
            set => _exam.Comments = value;
        }

        public string DeviceModel => _exam?.DeviceModel;

        public string Source => _exam?.Source;

        public string ReferenceCode { get; set; }

        /// <summary>
        /// Assignment is judged only by a non-empty PatientId on the working exam, which
        /// UpdatePatient sets or clears.
        /// </summary>
        public bool IsAssigned => !string.IsNullOrEmpty(_exam.PatientId);

        public string PatientId => _exam.PatientId;

        public Patient Patient => _patient;

        public string InstitutionInfoFull
        {
            get
            {
                // Institution "A" with physician "B" gives "A (B)"; with no physician just "A".
                var physicianPart = string.IsNullOrEmpty(Physician) ? string.Empty : " (" + Physician + ")";
                return Institution + physicianPart;
            }
        }

        public string DateOfBirthString
        {
            get
            {
                if (!DateOfBirth.HasValue)
                {
                    return "";
                }
                // "D" is the current culture's long date pattern, applied to the date as stored
                // rather than converted to local time.
                return DateOfBirth.Value.ToString("D");
            }
        }

        public string PatientBasicInfo
        {
            get
            {
                var result = PatientName;
                if (!string.IsNullOrEmpty(DateOfBirthString))
                {
                    // Gives the name followed by the gender description and, when present, the
                    // long birth date in parentheses.
                    return result + " (" + GetDisplayGender() + ", " + DateOfBirthString + ")";
                }
                return result + " (" + GetDisplayGender() + ")";
            }            
        }

        public string DisplayGender => GetDisplayGender();

        private string GetDisplayGender()
        {
            return Gender.GetDescription();
        }

        public void UpdatePatient(Patient payload)
        {
            // A null payload clears PatientId, so IsAssigned turns false.
            _exam.PatientId = payload?.ID.ToString( );
            _patient = payload;

            OnPropertyChanged("Patient");
            OnPropertyChanged("PatientBasicInfo");
            OnPropertyChanged("PatientId");
            OnPropertyChanged("IsAssigned");
            OnPropertyChanged("ContactNumber");
            OnPropertyChanged("ContactNumberMask");
            OnPropertyChanged("DateOfBirth");
            OnPropertyChanged("PatientCode");
            OnPropertyChanged("PatientFirstname");
            OnPropertyChanged("PatientName");
            OnPropertyChanged("Name");
            OnPropertyChanged("Gender");
            OnPropertyChanged("DisplayGender");
            OnPropertyChanged("DateOfBirthString");
        }

        /// <summary>
        /// Call after the name style setting changes, so bindings re-read PatientName.
        /// </summary>
        public void UpdateNameStyle()
        {
            OnPropertyChanged("PatientName");
        }
    }
}

/*
 * Wraps one Worklist record for display in a list, exposing its fields as bindable strings and
 * working out which of the supplied devices the record targets. The constructor stores the record,
 * the optional device list and exam, resolves IWorklistService from the container, and then parses
 * the target devices. Refresh reloads the record by Uid, keeps the patient already held, and
 * re-raises the notifications that depend on the new record. The Can* methods decide whether
 * worklist actions are allowed from Status, Active and IsDeleted.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FSConnect.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class WorklistItemViewModel : ViewModelBase
    {
        private Worklist _worklist;
        /// <summary>
        /// Stays null when no device list is passed, and target parsing then stops early.
        /// </summary>
        private IEnumerable<Device> _devices;
        private IWorklistService _svc;
        private bool _isChecked;
        private Exam _exam;
        private string _examUid;

        /// <summary>
        /// ParseTargetResource runs here and dereferences _worklist at once, so worklist must not
        /// be null.
        /// </summary>
        public WorklistItemViewModel(IServiceContainer container, Worklist worklist, IEnumerable<Device> devices = null, Exam exam = null) : base(container)
        {
            _worklist = worklist;
            _devices = devices;
            _svc = container.Resolve<IWorklistService>();
            _exam = exam;
            ParseTargetResource();
        }

        public Worklist Worklist
        {
            get { return _worklist; }
        }

        public bool HasExamCount { get; set; }

        private void ParseTargetResource()
        {
            // Splits on comma, pipe or semicolon and drops empty entries, so "A1;;B2|" gives
            // ["A1","B2"]. A null TargetDevice leaves devices null.
            var devices = _worklist.TargetDevice?.Split(new char[] { ',', '|', ';' }, StringSplitOptions.RemoveEmptyEntries);
            // With no device list, this returns before touching _target or TargetDevice, so both
            // keep their previous values and no change notification is raised.
            if (_devices == null)
            {
                return;
            }
            // Matches each device's SerialNumber against the split entries by exact string
            // comparison. The query is lazy and is evaluated again by Any, First and the loop; a
            // null devices array matches nothing.
            var filteredDevices = _devices.Where(d => devices?.Contains(d.SerialNumber) == true);
            if (filteredDevices != null && filteredDevices.Any())
            {
                // Takes the first match in _devices order, not in the order of the TargetDevice
                // string.
                TargetDevice = filteredDevices.First();
                StringBuilder sb = new StringBuilder();
                foreach (var device in filteredDevices)
                {
                    // Uses the serial number when DisplayName is null, and appends a space after
                    // each name, so "Scope 1" plus an unnamed "B2" gives "Scope 1 B2 " with a
                    // trailing space.
                    sb.Append($"{device.DisplayName ?? device.SerialNumber} ");
                }
                _target = sb.ToString();
            }
            else
            {
                _target = null;
                TargetDevice = null;
            }
            // Raised whether or not a device matched, so bindings also see the cleared values.
            RaisePropertyChanged(nameof(TargetResource));
            RaisePropertyChanged(nameof(TargetDevice));
        }

        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }

            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    RaisePropertyChanged(nameof(IsChecked));
                }
            }
        }

        public Patient Patient
        {
            get
            {
                return _worklist.Patient;
            }
        }

        public Exam Exam
        {
            get
            {
                return _exam;
            }
        }

        public string ExamUid
        {
            get { return _worklist.ExamUid; }
            set
            {
                _worklist.ExamUid = value;
                RaisePropertyChanged(nameof(ExamUid));
            }
        }

        public string Uid
        {
            get { return _worklist.Uid; }
        }

        public string CheckinNo
        {
            get { return _worklist.CheckinNo; }
        }

        public string ApplyDeptName
        {
            get { return _worklist.ApplyDeptName; }
        }

        public string FullName
        {
            // With no patient both parts are null and the result trims to an empty string; a
            // missing last name leaves only the trimmed first name.
            get { return (_worklist.Patient?.LastName + " " + _worklist.Patient?.FirstName).Trim(); }
        }

        public string Gender
        {
            get { return _worklist.Patient?.GetDisplayGender(); }
        }

        public string Doctor
        {
            get { return _worklist.ApplyDocName; }
        }

        private string age;
        public string Age
        {
            // Falls back to the patient's GetAge whenever the age field is null.
            get { return age ?? GetAge(ref age, _worklist.Patient); }
        }

        private string GetAge(ref string age, Patient patient)
        {
            return patient?.GetAge();
        }

        public string DsPatientUid
        {
            get { return _worklist.Patient?.DsPatientUid; }
        }

        public string Code
        {
            get { return _worklist.Patient?.Code; }
        }

        public string Active
        {
            // Only an Active value of true shows the active label; false and null both show the
            // deactive label.
            get { return _worklist.Active == true ? Telvevan.FSConnect.Localization.Resources.Label_Active : Telvevan.FSConnect.Localization.Resources.Label_Deactive; }
        }

        public string ChargeStates
        {
            get { return _worklist.Chargestate; }
        }

        public string TimeBegin
        {
            // Converts to local time and formats it with the current culture; returns null when
            // TimeBegin is null.
            get { return _worklist.TimeBegin?.ToLocalTime().ToString(); }
        }

        public string MessageId
        {
            get { return _worklist.MessageId; }
        }

        public DateTime? AppointmentTime
        {
            get { return _worklist.TimeBegin?.ToLocalTime(); }
        }

        /// <summary>
        /// Any exception, including a null result from GetById, makes this return null and leaves
        /// the held record unchanged. On success, the old Patient is copied onto the fetched record
        /// before the swap, so patient-based properties keep the same object. Only Status, Active,
        /// TargetResource and TargetDevice are notified.
        /// </summary>
        public async Task<Worklist> Refresh()
        {
            try
            {
                var worklist = await _svc.GetById(Uid);
                worklist.Patient = _worklist.Patient;
                _worklist = worklist;
                ParseTargetResource();
                RaisePropertyChanged(nameof(Status));
                RaisePropertyChanged(nameof(Active));
                return worklist;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public string TimeArrival
        {
            get { return _worklist.TimeArrival?.ToLocalTime().ToString(); }
        }

        public string Status
        {
            get
            {
                var status = GetStatus(_worklist.Status);
                // Appends "/" and the deleted label when IsDeleted is true, so a canceled, deleted
                // record shows the canceled text, a slash, then the deleted text.
                return $"{status}{(_worklist.IsDeleted == true ? "/" + Telvevan.FSConnect.Localization.Resources.Connectivity_Status_Deleted : string.Empty)}";
            }
        }

        /// <summary>
        /// Allowed for Inactive, Scheduled or Canceled records; a null Active or IsDeleted counts
        /// as not active or not deleted.
        /// </summary>
        public bool CanMakeAppointment() => (_worklist.Status == WorklistStatus.Inactive || _worklist.Status == WorklistStatus.Scheduled || _worklist.Status == WorklistStatus.Canceled) && _worklist.Active != true && _worklist.IsDeleted != true;

        /// <summary>
        /// Allowed only for Scheduled records that are neither active nor deleted.
        /// </summary>
        public bool CanFirePatientArrived() => _worklist.Status == WorklistStatus.Scheduled && _worklist.Active != true && _worklist.IsDeleted != true;

        /// <summary>
        /// Unlike the checks above, this ignores Active and does not allow Canceled.
        /// </summary>
        public bool CanCancel() => ((_worklist.Status == WorklistStatus.Inactive || _worklist.Status == WorklistStatus.Scheduled) && _worklist.IsDeleted != true);

        public bool CanRecheck() => _worklist.IsDeleted != true;

        /// <summary>
        /// A null status or one with no case here gives an empty string; Inactive is shown with the
        /// "New" label.
        /// </summary>
        private static string GetStatus(WorklistStatus? status)
        {
            var result = string.Empty;
            if (status != null)
            {
                switch (status.Value)
                {
                    case WorklistStatus.Canceled:
                        result = Telvevan.FSConnect.Localization.Resources.Worklist_Status_Canceled;
                        break;
                    case WorklistStatus.Done:
                        result = Telvevan.FSConnect.Localization.Resources.Worklist_Status_Done;
                        break;
                    case WorklistStatus.Scheduled:
                        result = Telvevan.FSConnect.Localization.Resources.Worklist_Status_Scheduled;
                        break;
                    case WorklistStatus.Inactive:
                        result = Telvevan.FSConnect.Localization.Resources.Worklist_Status_New;
                        break;
                    case WorklistStatus.Reported:
                        result = Telvevan.FSConnect.Localization.Resources.Worklist_Status_Reported;
                        break;
                    case WorklistStatus.ReportResend:
                        result = Telvevan.FSConnect.Localization.Resources.Worklist_Status_ReportRecalled;
                        break;
                    default:
                        break;
                }
            }
            return result;
        }

        public string SendingApplication
        {
            get { return _worklist.SendingApplication; }
        }

        public string Ts
        {
            get { return _worklist.Ts?.ToLocalTime().ToString(); }
        }

        public string TargetResource
        {
            get
            {
                return _target;
            }
        }

        public Device TargetDevice { get; private set; }

        /// <summary>
        /// Joins each DisplayName followed by a space into target when the array is non-empty;
        /// otherwise it returns target as passed in.
        /// </summary>
        private static string GetTargetResource(ref string target, Device[] targetDevices)
        {
            if (targetDevices != null && targetDevices.Length > 0)
            {
                StringBuilder sb = new StringBuilder();
                foreach (var device in targetDevices)
                {
                    sb.Append(device.DisplayName + " ");
                }
                target = sb.ToString();
            }

            return target;
        }
        /// <summary>
        /// Set only by ParseTargetResource and read through TargetResource.
        /// </summary>
        private string _target;
    }
}

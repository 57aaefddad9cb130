/*
 * Backs a settings form for the worklist writer that holds a date-time format, two update modes
 * and a free-text key mapping, and each property raises a change notice only when its value
 * differs. GenerateDefaultMapping builds a starting mapping text from a fixed key list, pulling
 * any localized description for each key by reflection from the writer's static fields. CanSave
 * checks the edited text before it is accepted and requires a non-empty value for the DSPATIENTUID
 * key.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.Processors;
using Telvevan.FSConnect.Localization;
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Telvevan.FibroViewLite.Connectivity
{
    public class FsWorklistWriterSettingViewModel : ViewModelBase
    {
        /// <summary>
        /// Sets the order of keys written by GenerateDefaultMapping; each key is matched by name to
        /// a static field named KEY_ plus the key on FsWorklistWriter.
        /// </summary>
        string[] _keys = new string[] {
            "UID",
            "ORIGIN",
            "ESCLOUDWORKLISTID",
            "EMRMESSAGEID",
            "COMMENT",
            "ISARRIVED",
            "STATUS",
            "TIMEARRIVAL",
            "TIMEBEGIN",
            "TIMEEND",
            "PATIENTID",
            "SENDINGAPPLICATION",
            "TARGETDEVICE",
            "ACTIVE",
            "FIRSTNAME",
            "LASTNAME",
            "CODE",
            "ESCLOUDPATIENTID",
            "DATEOFBIRTH",
            "PATIENTUID",
            "DSPATIENTUID",
            "GENDER",
            "HEIGHT",
            "WEIGHT",
            "DOCTOR",
            "CONTACT",
            "DELETE",
            "INPATIENTNO",
            "OUTPATIENTNO",
            "CHECKUPPATIENTNO",
            "BEDNO",
            "PATIENTTYPE",
            "APPLYDEPTCODE",
            "APPLYDEPTNAME",
            "APPLYDOCNO",
            "APPLYDOCNAME",
            "OPDEPTCODE",
            "OPDEPTNAME",
            "OPERATORNO",
            "OPERATORNAME",
            "EXAMTYPECODE",
            "EXAMTYPENAME",
            "DATAFIELD1",
            "DATAFIELD2",
            "LONGDATAFIELD",
            "HOSPITALCARDNO",
            "AREACODE",
            "AREANAME",
            "INDICATION",
            "DICOMATTITLE",
            "DICOMPATIENTUID",
            "DICOMSTUDYINSTANCEID",
            "DICOMACCESSIONNUMBER",
            "ESPASS",
            "PATIENT_DATAFIELD1",
            "PATIENT_DATAFIELD2",
            "PATIENT_LONGFIELD",
            "EDCPROJECTID",
            "EDCSUBJECTID",
            "EDCFOLLOWUPID",
            "INSTITUTIONID",
            "SCORE_ALB",
            "SCORE_ALT",
            "SCORE_AST",
            "SCORE_PLT",
            "SCORE_TBIL",
            "CHARGESTATE"
        };

        const string DSPATIENTUID = "DSPATIENTUID";
        UpdateType _patientUpdateType;
        string _datetimeFormat;
        string _keyMappings;
        UpdateType _worklistUpdateType;

        public FsWorklistWriterSettingViewModel(IServiceContainer container) : base(container)
        {
        }

        public string DateTimeFormat
        {
            get { return _datetimeFormat; }
            set
            {
                if (_datetimeFormat != value)
                {
                    _datetimeFormat = value;
                    RaisePropertyChanged(nameof(DateTimeFormat));
                }
            }
        }

        internal bool CanSave()
        {
            // Splits the mapping on Environment.NewLine and drops empty lines; a null mapping
            // counts as no lines, which leads to the warning below.
            var lines = this.KeyMappings?.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries) ?? Enumerable.Empty<string>();
            var pidLine = lines.FirstOrDefault(l => l.StartsWith(DSPATIENTUID));
            // The first line starting with the key must be longer than the key plus one character
            // (12 + 1 = 13): a line reading DSPATIENTUID= has 13 characters and fails, while
            // DSPATIENTUID=X has 14 and passes. Any failure shows a warning naming the key and
            // returns false.
            if ( pidLine != null && pidLine.Length> DSPATIENTUID.Length+1)
            {
                return true;
            }
            this.ShowNotification(NotificationType.Warning, string.Format(Resources.Connectivity_Message_FieldIsRequired, DSPATIENTUID), null);
            return false;
        }

        public string KeyMappings
        {
            get { return _keyMappings; }
            set
            {
                if (_keyMappings != value)
                {
                    _keyMappings = value;
                    RaisePropertyChanged(nameof(KeyMappings));
                }
            }
        }

        public UpdateType WorklistUpdateType
        {
            get { return _worklistUpdateType; }
            set
            {
                if (_worklistUpdateType != value)
                {
                    _worklistUpdateType = value;
                    RaisePropertyChanged(nameof(WorklistUpdateType));
                }
            }
        }

        public UpdateType PatientUpdateType
        {
            get { return _patientUpdateType; }
            set
            {
                if (_patientUpdateType != value)
                {
                    _patientUpdateType = value;
                    RaisePropertyChanged(nameof(PatientUpdateType));
                }
            }
        }

        /// <summary>
        /// Produces one line per entry of _keys, in list order, made of the key followed by an
        /// equals sign and an empty value. When the matching non-public static field carries a
        /// LocalizedDescriptionAttribute, a blank line and each line of its description, prefixed
        /// with a double-slash comment marker, come first. Because every key is written with an
        /// empty value, CanSave rejects the default text until DSPATIENTUID is given a value.
        /// </summary>
        internal string GenerateDefaultMapping()
        {
            var sb = new StringBuilder();
            foreach (var key in _keys)
            {
                var fi = typeof(FsWorklistWriter).GetField("KEY_" + key, BindingFlags.NonPublic | BindingFlags.Static);
                var desc = fi?.GetCustomAttributes(typeof(LocalizedDescriptionAttribute), false)?.FirstOrDefault() as LocalizedDescriptionAttribute;
                if (desc != null)
                {
                    sb.AppendLine(string.Empty);
                    var lines = desc.Description?.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var item in lines ?? Enumerable.Empty<string>())
                    {
                        sb.AppendLine("// " + item);
                    }
                }
                sb.AppendLine(key + "=");
            }
            return sb.ToString();
        }
    }
}

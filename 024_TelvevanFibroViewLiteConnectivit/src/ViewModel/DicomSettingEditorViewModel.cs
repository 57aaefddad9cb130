/*
 * Backs an editor for a DICOM source: host, port, server and client AE titles, an interval and a
 * modality picked from a fixed list, plus encoding and date-filter choices. The constructor fills
 * the encoding and filter lists and selects the first entry of each. The test command copies the
 * current connection values and the parsed modality code into a DicomSetting and builds a
 * DicomTask from it. It then shows either the first CanExecute error or a connected message,
 * working on a background task with IsBusy cleared in a finally block.
 */
using Telvevan.Core;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.Tasks.DICOM;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    public class DicomSettingEditorViewModel : ViewModelBase
    {
        private string _host;
        private int _port;
        private string _serverAET;
        private string _clientAET;
        private string _extractFileExpression;
        private int _interval;
        private ICommand _testConnectionCommand;

        private ObservableCollection<string> filters;
        private string selectedFilter;
        private ObservableCollection<string> encodings;
        private string selectedEncoding;
        private string _modality;

        /// <summary>
        /// Each entry is a code, a colon, then a label padded with spaces and tabs; GetModality
        /// keeps only the code. The leading empty entry lets the user pick no modality, which
        /// GetModality turns into null.
        /// </summary>
        public string[] AvaliableModality { get; set; } = new string[]
        {
            "",
            "AU       : Audio                    \t\t",
            "BI       : Biomagnetic Imaging      \t\t",
            "CD       : Color Flow Doppler       \t\t",
            "CR       : Computed Radiography     \t\t",
            "CT       : Computed Tomography      \t\t",
            "DD       : Duplex Doppler           \t\t",
            "DG       : Diaphanography           \t\t",
            "DOC      : Document                        ",
            "DX       : Digital Radiography      \t\t",
            "ECG      : Electrocardiography      \t\t",
            "ES       : Endoscopy                \t\t",
            "EPS      : Cardiac Electrophysiology\t\t",
            "GM       : General Microscopy       \t\t",
            "HC       : Hard Copy                \t\t",
            "HD       : Hemodynamic Waveform     \t\t",
            "IO       : Intra-oral Radiography   \t\t",
            "IVUS     : Intravascular Ultrasound \t\t",
            "LS       : Laser Surface Scan       \t\t",
            "MA       : Magnetic Resonance Angiography  ",
            "MS       : Magnetic Resonance Spectroscopy ",
            "MG       : Mammography              \t\t",
            "MR       : Magnetic Resonance       \t\t",
            "NM       : Nuclear Medicine         \t\t",
            "OT       : Other                    \t\t",
            "PX       : Panoramic X-Ray          \t\t",
            "PR       : Presentation State       \t\t",
            "PT       : Positron Emission Tomography(PET)",
            "RG       : Radiographic Imaging            ",
            "RF       : Radio Fluoroscopy        \t\t",
            "RTIMAGE  : Radiotherapy Image       \t\t",
            "RTSTRUCT : Radiotherapy Structure Set \t    ",
            "RTPLAN   : Radiotherapy Plan        \t\t",
            "RTRECORD : RT Treatment Record      \t\t",
            "SM       : Slide Microscopy         \t\t",
            "SR       : SR Document              \t\t",
            "ST       : Single-Photon Emission Computed Tomography(SPECT)",
            "TG       : Thermography        \t\t\t",
            "US       : Ultrasound              \t\t",
            "XA       : X-Ray Angiography       \t\t",
            "XC       :"
    };

        public DicomSettingEditorViewModel(IServiceContainer container)
            : base(container)
        {
            // Encodings are filled first and the first one is selected, then BuildFilter does the
            // same for the date filters, so both selections hold a value once construction ends.
            Encodings = new ObservableCollection<string>() { "Default", "UTF8", "Unicode", "GB18030" };
            SelectedEncoding = Encodings[0];
            BuildFilter();
        }

        private void BuildFilter()
        {
            // Fixed filter choices shown as written; the first entry is selected by default.
            Filters = new ObservableCollection<string>() { "全部", "今日", "近三天", "近七天", "近一个月", "近一年", "今年以来" };
            SelectedFilter = Filters[0];
        }

        public string Host
        {
            get => _host;
            set
            {
                // Host and the other connection settings raise a change only when the value
                // differs, while SelectedFilter and SelectedEncoding raise on every assignment.
                if (_host != value)
                {
                    _host = value;
                    RaisePropertyChanged(nameof(Host));
                }
            }
        }

        public ObservableCollection<string> Filters
        {
            get => filters;
            // Plain assignment with no change notification; the collection is set in BuildFilter,
            // called from the constructor.
            set => filters = value;
        }

        public string SelectedFilter
        {
            get => selectedFilter;
            set
            {
                selectedFilter = value;
                RaisePropertyChanged(nameof(SelectedFilter));
            }
        }

        public int Port
        {
            get => _port;
            set
            {
                if (_port != value)
                {
                    _port = value;
                    RaisePropertyChanged(nameof(Port));
                }
            }
        }

        public string ServerAET
        {
            get => _serverAET;
            set
            {
                if (_serverAET != value)
                {
                    _serverAET = value;
                    RaisePropertyChanged(nameof(ServerAET));
                }
            }
        }

        public string ClientAET
        {
            get => _clientAET;
            set
            {
                if (_clientAET != value)
                {
                    _clientAET = value;
                    RaisePropertyChanged(nameof(ClientAET));
                }
            }
        }

        public ObservableCollection<string> Encodings
        {
            get => encodings;
            // Like Filters, assigned without notification; the constructor sets it once.
            set => encodings = value;
        }

        public string SelectedEncoding
        {
            get => selectedEncoding;
            set
            {
                selectedEncoding = value;
                RaisePropertyChanged(nameof(SelectedEncoding));
            }
        }

        /// <summary>
        /// 设备模态
        /// </summary>
        public string Modality
        {
            get => _modality;
            set
            {
                if (_modality != value)
                {
                    _modality = value;
                    RaisePropertyChanged(nameof(Modality));
                }
            }
        }

        public int Interval
        {
            get => _interval;
            set
            {
                if (_interval != value)
                {
                    _interval = value;
                    RaisePropertyChanged(nameof(Interval));
                }
            }
        }

        public ICommand TestConnectionCommand
        {
            get { return _testConnectionCommand ?? (_testConnectionCommand = new RelayCommand(TestConnection)); }
        }

        private void TestConnection()
        {
            IsBusy = true;
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // A new DicomSetting is built from the editor's current values on each test,
                    // so the check uses what is in the editor at that moment; the encoding and
                    // filter choices are not copied into it.
                    var model = new DicomSetting
                    {
                        Host = Host,
                        Port = Port,
                        ServerAET = ServerAET,
                        ClientAET = ClientAET,
                        Interval = Interval,
                        Modality = GetModality()
                    };

                    // Only CanExecute is called on the task, not Execute.
                    var task = new DicomTask(model, _configuration, null);
                    var result = task.CanExecute();
                    if (!result.IsSuccess)
                    {
                        ShowMessage(result.GetFirstErrorMessage());
                    }
                    else
                    {
                        // Any successful CanExecute result is reported as a connection to the
                        // server.
                        ShowMessage("Dicom server is connected.");
                    }
                }
                catch (System.Exception)
                {
                    throw;
                }
                finally
                {
                    IsBusy = false;
                }

            }).Forget(_log);
        }

        /// <summary>
        /// Returns null for a null or empty Modality before splitting. Otherwise it splits on ':',
        /// drops empty pieces and trims the first piece: "CT       : Computed Tomography      \t\t"
        /// gives "CT", and "XC       :" gives "XC".
        /// </summary>
        private string GetModality()
        {
            if (string.IsNullOrEmpty(Modality))
            {
                return null;
            }

            return Modality.Split(new char[] { ':' }, System.StringSplitOptions.RemoveEmptyEntries)[0].Trim();
        }
    }
}

/*
 * Opens a serial-port barcode scanner and raises ScanDataReceived with the trimmed text of each
 * scan. The constructor starts a WMI watcher for new USB controller devices, and each arrival
 * re-runs Open on a worker thread with the configured port name. Open and Dispose share the
 * SerialPort field and the _locker lock: Open disposes any current port, builds a new UTF-8 port,
 * attaches the data and error handlers, and stores it only after it has opened. A configured port
 * name that is not among the system's port names is cleared from the configuration instead of
 * being opened.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using Telvevan.Core;

namespace Telvevan.FibroViewLite.Desktop.BarCodeScanner
{
    public class BarCodeScannerService : IDisposable
    {
        private ILogger _logger;
        /// <summary>
        /// The current open port, or null when none is open. A port that fails to open is never
        /// stored here.
        /// </summary>
        private SerialPort SerialPort;
        /// <summary>
        /// Open holds this lock while it calls Dispose, which takes the same lock again. C# locks
        /// can be re-entered by the same thread, so this does not block.
        /// </summary>
        private object _locker = new object();
        private ManagementEventWatcher _mwe_creation;
        private IConfiguration _configuration;
        public BarCodeScannerService(ILogger logger, IConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;
            Init();
        }

        private void Init()
        {
            // WITHIN 2 makes WMI poll for new Win32_USBControllerdevice instances every two
            // seconds, so a plugged-in scanner is noticed within about that time.
            WqlEventQuery creationQuery = new WqlEventQuery(
            "SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBControllerdevice'");
            _mwe_creation = new ManagementEventWatcher(creationQuery);
            _mwe_creation.EventArrived += new EventArrivedEventHandler(USBEvent);
            _mwe_creation.Start();
        }

        public void Dispose()
        {
            // Returns at once when no port is held, so calling it twice, or before any Open, does
            // nothing.
            if (SerialPort == null)
                return;
            try
            {
                lock (_locker)
                {
                    // The handlers are removed before closing, so no more data or error callbacks
                    // reach this service through the old port.
                    SerialPort.DataReceived -= DataReceived;
                    SerialPort.ErrorReceived -= ErrorReceived;
                    if (SerialPort.IsOpen)
                    {
                        SerialPort.DiscardInBuffer();
                        SerialPort.Close();
                    }
                    SerialPort.Dispose();
                    SerialPort = null;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                // Clears the field even when closing threw, so a later Open does not reuse a
                // broken port.
                SerialPort = null;
            }

        }

        public event EventHandler<ScanDataReceivedEventArgs> ScanDataReceived;

        void ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            _logger.Error($"Error received by barcode scanner{e.EventType}");
        }

        void DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Waits 100 ms before reading, so the rest of a scan can arrive and be read as one
            // string instead of several pieces.
            Thread.Sleep(TimeSpan.FromMilliseconds(100));
            if (sender is SerialPort)
            {
                var data = string.Empty;
                // Reads through the SerialPort field, not through sender, and keeps appending
                // until the input buffer is empty.
                while (SerialPort.BytesToRead > 0)
                {
                    data += SerialPort.ReadExisting();
                }
                // Whitespace such as a trailing line ending is trimmed. A read that is only
                // whitespace raises no event.
                data = data.Trim();
                if (!string.IsNullOrEmpty(data))
                {
                    ScanDataReceived?.Invoke(this, new ScanDataReceivedEventArgs(data));
                }
            }
        }

        public IEnumerable<string> GetPortNames()
        {
            // Calls the static SerialPort.GetPortNames, which lists the port names present on the
            // machine.
            return SerialPort.GetPortNames();
        }

        public void Open(string portName = null)
        {
            lock (_locker)
            try
            {
                // A null argument falls back to the saved "BarCodeScannerPortName". An empty
                // result skips everything, so no port is opened.
                portName = portName
                    ?? _configuration.GetStringValue("BarCodeScannerPortName");
                if (!string.IsNullOrEmpty(portName))
                {
                    var portNames = GetPortNames();
                    // The name is rejected only when the system lists at least one port and this
                    // name is not among them. For example, "COM3" with ports COM1 and COM4 is
                    // cleared and saved as empty. With no ports listed, the open is still
                    // attempted.
                    if (portNames != null
                        && portNames.Any()
                        && !portNames.Contains(portName))
                    {
                        _logger.Info($"BarCodeScannerPortName:{portName} error in configuration");
                        _configuration.SetValue(@"BarCodeScannerPortName", string.Empty);
                        _configuration.Save();
                        return;
                    }

                    // Closes any previously held port first, then waits 500 ms before the new port
                    // is created.
                    this.Dispose();
                    Thread.Sleep(500);
                    var serialPort = new SerialPort(portName)
                    {
                        Encoding = Encoding.UTF8,
                    };
                    // The handlers are attached before Open, so data that arrives right after
                    // opening is not missed.
                    serialPort.DataReceived += DataReceived;
                    serialPort.ErrorReceived += ErrorReceived;
                    serialPort.Open();
                    // Assigned only after Open succeeds, so an exception from Open leaves the
                    // field null.
                    SerialPort = serialPort;
                    _logger.Info($"Serial port opened: {portName}");
                }
            }
            catch (ManagementException e)
            {
                // Only a ManagementException is caught here, and the cleared setting is not saved.
                // Other exceptions, such as a port that is busy, reach the caller.
                SerialPort = null;
                _configuration.SetValue(@"BarCodeScannerPortName", string.Empty);
                _logger.Error(e);
            }
        }
        private void USBEvent(object sender, EventArrivedEventArgs e)
        {
            _logger.Info(e);
            // Runs off the WMI event thread. Exceptions are logged here because no caller waits on
            // this task.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    Open();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            });
        }
    }
}

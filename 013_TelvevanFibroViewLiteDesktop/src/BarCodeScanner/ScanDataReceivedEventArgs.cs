/*
 * Carries the trimmed text of one barcode scan to ScanDataReceived subscribers.
 */
using System;

namespace Telvevan.FibroViewLite.Desktop.BarCodeScanner
{
    public class ScanDataReceivedEventArgs : EventArgs
    {
        public string Content { get; private set; }
        public ScanDataReceivedEventArgs(string content)
        {
            this.Content = content;
        }
    }
}

/*
 * Holds the connection and query settings for the DICOM worklist poll. The listener reads Interval
 * as seconds and raises any value below five to five.
 */
namespace Telvevan.FibroViewLite.Connectivity.Model
{
    public class DicomSetting
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string ServerAET { get; set; }
        public string ClientAET { get; set; }
        public int Interval { get; set; }
        public string Modality { get; set; }

        public bool DumpFile { get; set; }

        public string EncodingName { get; set; }

        public string TimeFilter { get; set; }
    }
}

/*
 * Holds the settings for writing content to a file target: what to write and where, optional login
 * credentials, a switch that skips the write-access check, and FTP passive, keep-alive and retry
 * options.
 */
namespace Telvevan.FibroViewLite.Connectivity.Model
{
    public class FileWriterSetting
    {
        public FileType FileType { get; set; }
        public string Content { get; set; }
        public OutFileTarget FileTarget { get; set; }
        public string DestinationFolder { get; set; }
        public string ExtractFileExpression { get; set; }
        public string RelativeFilePath { get; set; }

        public string LoginUser { get; set; }
        public string LoginPass { get; set; }
        public bool SkipWriteAccessCheck { get; set; }

        public bool FtpUsePassive { get; set; }
        public bool FtpKeepAlive { get; set; }
        public int FtpRetryTimes { get; set; }
    }
}

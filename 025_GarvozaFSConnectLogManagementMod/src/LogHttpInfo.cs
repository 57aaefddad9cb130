namespace Garvoza.FSConnect.LogManagementModule.http
{
    /// <summary>
    /// Answer of LogDownloadController.Download: the log text in Data (LogHttpClient reads "Data").
    /// </summary>
    public class LogHttpInfo
    {
        public string ResultCode { get; set; }

        public string ResultMessage { get; set; }

        public string ResultTime { get; set; }

        public string Data { get; set; }
    }
}

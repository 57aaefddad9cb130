namespace Telvevan.FSConnect.ServerManagementModule.Http
{
    /// <summary>
    /// The server's data disk as the disk-status route (config OtherSetting.Server.DiskUrl) returns it:
    /// drive name, space text and used percentage, shown in the main window's status bar.
    /// </summary>
    public class DiskInfo
    {
        public string DiskName { get; set; }

        public string DiskSpace { get; set; }

        public double Percentage { get; set; }
    }
}

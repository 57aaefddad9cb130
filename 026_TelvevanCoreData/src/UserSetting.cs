namespace Telvevan.Core.Data
{
    /// <summary>
    /// Pairs a user's info with the devices that user selected, held as a single string.
    /// </summary>
    public class UserSetting
    {
        public string UserSelectedDevices { get; set; }

        public UserInfo User { get; set; }
    }
}

/*
 * Holds a format and a message type; Format can be set only from within this assembly.
 */
namespace Telvevan.FibroViewLite.Connectivity.Model
{
    public class FsConnectCommandListenerSetting
    {
        public string Format { get; internal set; }
        public string MessageType { get; set; }
    }
}

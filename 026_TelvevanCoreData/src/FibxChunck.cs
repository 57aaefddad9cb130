/*
 * One piece of a chunked file upload: the content as a string, the file name, the device serial
 * number and MAC address, and its Order among Total pieces.
 */
namespace Telvevan.Core.Data
{
    public class FibxChunck
    {
        public string FibxStream { get; set; }
        public string FileName { get; set; }
        public string SerialNumber { get; set; }
        public string MacAddress { get; set; }
        public int Total { get; set; }
        public int Order { get; set; }
    }
}

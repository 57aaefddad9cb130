/*
 * Plain data holder of eight integer properties named CAP238 through CAP292; it has no behavior,
 * and each value stays zero until set.
 */
namespace Telvevan.FSConnect.DataManagement.Common
{
    public class CAPModel
    {
        public int CAP238 { get; set; }
        public int CAP238_249 { get; set; }
        public int CAP249_259 { get; set; }
        public int CAP259_269 { get; set; }
        public int CAP269_279 { get; set; }
        public int CAP279_289 { get; set; }
        public int CAP289_292 { get; set; }
        public int CAP292 { get; set; }
    }
}

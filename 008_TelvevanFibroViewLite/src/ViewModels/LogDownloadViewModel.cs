/*
 * Carries a single string property named signature, in lower case.
 */
namespace Telvevan.FibroViewLite.ViewModels
{
    public class LogDownloadViewModel
    {
        public string signature { get; set; }
    }
}

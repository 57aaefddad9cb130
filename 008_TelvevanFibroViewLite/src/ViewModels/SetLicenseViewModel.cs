/*
 * Carries all licenses in one string property named Licenses.
 */
namespace Telvevan.FibroViewLite.ViewModels
{
    /// <summary>
    /// 设置许可
    /// </summary>
    public class SetLicenseViewModel
    {
        public string Licenses { get; set; }
    }
}

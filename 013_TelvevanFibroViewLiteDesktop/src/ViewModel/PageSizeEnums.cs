using System.ComponentModel;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    /// <summary>
    /// Each member's numeric value is the row count itself, so a cast gives the page size directly.
    /// The Description text is the label shown for it.
    /// </summary>
    public enum PageSizeEnums
    {
        /// <summary>
        /// 每页30条
        /// </summary>
        [Description("每页30条")]
        PageSize1 = 30,
        /// <summary>
        /// 每页50条
        /// </summary>
        [Description("每页50条")]
        PageSize2 = 50,
        /// <summary>
        /// 每页100条
        /// </summary>
        [Description("每页100条")]
        PageSize3 = 100,
        /// <summary>
        /// 每页150条
        /// </summary>
        [Description("每页150条")]
        PageSize4 = 150,
        /// <summary>
        /// 每页200条
        /// </summary>
        [Description("每页200条")]
        PageSize5 = 200
    }
}

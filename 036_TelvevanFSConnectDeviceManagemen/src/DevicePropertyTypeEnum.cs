/*
 * Lists device property types; each member carries a Description attribute with its label.
 */
using System.ComponentModel;

namespace Telvevan.FSConnect.DeviceManagementModule
{
    public enum DevicePropertyTypeEnum
    {
        /// <summary>
        /// 设备绑定的机构
        /// </summary>
        [Description("设备绑定的机构")]
        BindInstitutionID,
    }

}

/*
 * Declares a one-member enum: BindInstitutionID, value 0, with a Description attribute.
 */
using System.ComponentModel;

namespace Telvevan.FSConnect.DeviceManagementModule
{
    public enum DevicePropertyTypeEnum1
    {
        [Description("设备绑定的机构")]
        BindInstitutionID = 0,
    }
}

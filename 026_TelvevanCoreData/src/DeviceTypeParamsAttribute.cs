/*
 * Lets each DeviceType enum member carry a letter through an attribute, and looks that attribute
 * up by reflection from an enum value.
 */
using System.Linq;
using System.Reflection;

namespace Telvevan.Core.Data
{
    [System.AttributeUsage(System.AttributeTargets.Field)]
    public sealed class DeviceTypeParamsAttribute : System.Attribute
    {
        public DeviceTypeParamsAttribute(string associatedLetter)
        {
            AssociatedLetter = associatedLetter;
        }
        public string AssociatedLetter { get; }
        public static DeviceTypeParamsAttribute GetDeviceTypeParams(DeviceType subDeviceType)
        {
            // Finds the enum field named by the value's ToString; a value with no named member
            // yields no field and a member without the attribute yields no attribute, so both
            // cases return null.
            var deviceTypeParams =
                typeof(DeviceType).GetMember(subDeviceType.ToString())
                                    .FirstOrDefault();

            return deviceTypeParams != null
                ? (DeviceTypeParamsAttribute)
                    deviceTypeParams.GetCustomAttributes(typeof(DeviceTypeParamsAttribute), false)
                                    .FirstOrDefault()
                : null;
        }
    }
}

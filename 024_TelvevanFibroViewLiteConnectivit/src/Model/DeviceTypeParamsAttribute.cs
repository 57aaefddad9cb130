/*
 * Lets DeviceType enum fields carry an associated letter, and finds that attribute for a given
 * enum value by reflection.
 */
using System;
using System.Linq;


namespace Telvevan.FibroViewLite.Connectivity.Model
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class DeviceTypeParamsAttribute : Attribute
    {
        public string AssociatedLetter { get; }

        public DeviceTypeParamsAttribute(string associatedLetter)
        {
            AssociatedLetter = associatedLetter;
        }

        public static DeviceTypeParamsAttribute GetDeviceTypeParams(DeviceType subDeviceType)
        {
            // The value's name is looked up as a field of DeviceType. An undefined value, whose
            // ToString gives a number, finds no member and yields null; so does a field without
            // the attribute.
            var memInfo = typeof(DeviceType).GetMember(subDeviceType.ToString()).FirstOrDefault();
            if (memInfo != null)
            {
                return memInfo.GetCustomAttributes(typeof(DeviceTypeParamsAttribute), false).FirstOrDefault()
                       as DeviceTypeParamsAttribute;
            }

            return null;
        }
    }
}

/*
 * Returns the description text for any enum value, taken as the non-generic Enum type.
 */
using System;

namespace Telvevan.Core.Helpers
{
    public interface IEnumHelper
    {
        string GetEnumDescription(Enum enumValue);
    }
}

/*
 * Bit flags naming which kinds of patient change apply.
 */
using System;

namespace Telvevan.Core.Data
{
    /// <summary>
    /// PatientUpdateType Enum
    /// </summary>
    [Flags]
    public enum PatientUpdateType
    {
        None = 0,
        Add = 1,
        Update = 2,
        /// <summary>
        /// Value 3 sets both the Add and Update bits.
        /// </summary>
        AddOrUpdate = 3
    }
}

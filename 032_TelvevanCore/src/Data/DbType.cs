using Telvevan.FSConnect.Localization;
using System;

namespace Telvevan.Core.Data
{
    /// <summary>
    /// Marks which DbType members carry the SupportedDbType attribute; only SQLite and MySQL have
    /// it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class SupportedDbType : Attribute
    {
    }

    public enum DbType
    {
        [LocalizedDescription("Connectivity_Field_Undefined", typeof(Resources))]
        Undefined = 0,

        SQLServer = 1,

        [SupportedDbType]
        SQLite = 2,

        [SupportedDbType]
        MySQL = 3,

        Oracle = 4
    }
}

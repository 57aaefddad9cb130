/*
 * Registers seven core data types with DotLiquid so that templates can read their members. Each
 * registration converts a rendered object into a Hash built from that object's public properties,
 * so templates work with a property snapshot rather than the object itself.
 */
using DotLiquid;
using Telvevan.Core.Data;
using System;

namespace Telvevan.FibroViewLite
{
    /// <summary>
    /// DotLiquid Type Registration helper
    /// </summary>
    public class RegisterDotLiquidSafeType
    {
        public static void RegisterSafeTypes()
        {
            RegisterSafeType(typeof(Telvevan.Core.Data.Exam));
            RegisterSafeType(typeof(Telvevan.Core.Data.Worklist));
            RegisterSafeType(typeof(Telvevan.Core.Data.Patient));
            RegisterSafeType(typeof(Telvevan.Core.Data.ChannelInstance));
            RegisterSafeType(typeof(Telvevan.Core.Data.ChannelMessage));
            RegisterSafeType(typeof(Telvevan.Core.Data.InBoundSetting));
            RegisterSafeType(typeof(Telvevan.Core.Data.OutBoundSetting));
        }

        private static void RegisterSafeType(Type type)
        {
            Template.RegisterSafeType(type, obj => Hash.FromAnonymousObject(obj));
        }
    }
}

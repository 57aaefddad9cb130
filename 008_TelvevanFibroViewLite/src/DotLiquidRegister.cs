/*
 * Sets global DotLiquid state: the listed Core.Data classes become readable in templates and the
 * extended filters become callable; both calls change static Template settings that all templates
 * share.
 */
using System;
using DotLiquid;

namespace Telvevan.FibroViewLite
{
    public class DotLiquidRegister
    {
        public static void RegisterSafeTypes()
        {
            RegisterSafeType(typeof(Core.Data.Exam));
            RegisterSafeType(typeof(Core.Data.Worklist));
            RegisterSafeType(typeof(Core.Data.Patient));
            RegisterSafeType(typeof(Core.Data.ChannelInstance));
            RegisterSafeType(typeof(Core.Data.ChannelMessage));
            RegisterSafeType(typeof(Core.Data.InBoundSetting));
            RegisterSafeType(typeof(Core.Data.OutBoundSetting));
            RegisterEnumAsIntSafeType(typeof(Core.Data.PatientPositioning));
            RegisterEnumAsIntSafeType(typeof(Core.Data.OptimalPositionFinding));
            RegisterEnumAsIntSafeType(typeof(Core.Data.Gender));
            RegisterEnumAsIntSafeType(typeof(Core.Data.ExamType));
        }

        public static void RegisterFilters()
        {
            Template.RegisterFilter(typeof(DotLiquidExtendedFilters));
        }

        static void RegisterSafeType(Type type)
        {
            // Each instance reaches templates as a Hash of its property values.
            Template.RegisterSafeType(type, obj => Hash.FromAnonymousObject(obj, false));
        }

        static void RegisterEnumAsIntSafeType(Type type)
        {
            // Enum values render as their integer, so a member declared as 2 prints 2, and
            // template comparisons use numbers, not names.
            Template.RegisterSafeType(type, obj => (int)obj);
        }
    }
}

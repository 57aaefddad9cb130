/*
 * Turns a licence or configuration string into AclEnum flags. The static constructor builds the
 * separator set and the alias table once. Parse splits on any separator and checks each token two
 * ways: as an enum name or number, ignoring case, and as a case-sensitive alias. It ORs all
 * matches together and drops unmatched tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using static System.StringSplitOptions;

namespace Telvevan.Core.Acl
{
    class AclParser
    {
        private static readonly IDictionary<string, AclEnum> aclAliasToEnumMapping;

        private static readonly string aclSeperators;

        static AclParser()
        {
            aclSeperators = ",;|";
            aclAliasToEnumMapping = GetAclAliasToEnumMapping();
        }

        public static AclEnum Parse(string aclString)
        {
            var result = AclEnum.None;

            // Null or empty input yields None rather than throwing.
            if (string.IsNullOrEmpty(aclString))
                return result;

            // "BASIC;WL" gives 159: BASIC matches by name and by alias as 31, and WL matches by
            // alias only as 128.
            foreach (var option in aclString.Split(aclSeperators.ToArray(), RemoveEmptyEntries))
            {
                if (Enum.TryParse(option, true, out AclEnum aclValue))
                {
                    result |= aclValue;
                }

                if (aclAliasToEnumMapping.ContainsKey(option))
                {
                    result |= aclAliasToEnumMapping[option];
                }
            }

            return result;
        }

        /// <summary>
        /// Maps each alias on AclEnum's public fields to that field's value. A repeated alias would
        /// make ToDictionary throw inside the static constructor, which fails the type's
        /// initialization.
        /// </summary>
        private static IDictionary<string, AclEnum> GetAclAliasToEnumMapping()
        {
            return (from member in typeof(AclEnum).GetMembers()
                    where member.MemberType == System.Reflection.MemberTypes.Field
                    where member.GetCustomAttribute<AclAliasAttribute>(false) != null
                    select member).ToDictionary(
                        member => member.GetCustomAttribute<AclAliasAttribute>(false).Alias,
                        member => (AclEnum)Enum.Parse(typeof(AclEnum), member.Name));
        }
    }
}

/*
 * User record implementing IUser, with roles parsed from a comma-separated string. The constructor
 * fixes ID, password and roles, while the profile fields stay settable. Type defaults to "Forms",
 * the only type StaticUserRepository accepts.
 */
using Telvevan.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
namespace Telvevan.FibroViewLite.Data
{
    public class UserInfo : IUser
    {
        public string Type { get; set; } = "Forms";

        public UserInfo(string id, string password, string roles = null)
        {
            ID = id;
            Password = password;
            // Empty entries are dropped, so "admin,,user" gives two roles, but spaces are kept, so
            // "admin, user" yields " user". A null string leaves Roles null rather than empty.
            Roles = roles?.Split(new char[] { ',' },
                StringSplitOptions.RemoveEmptyEntries);
        }

        public string ID { get; private set; }
        /// <summary>
        /// Plain concatenation with no separator; a null part counts as empty.
        /// </summary>
        public string Name { get { return FirstName + LastName; } }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string NickName { get; set; }
        public string Password { get; private set; }
        public IEnumerable<string> Roles { get; private set; }
        public string Openid { get; set; }
        public string Unionid { get; set; }
        public string Cellphone { get; set; }
        public string UID { get; set; }
        public Core.Data.Gender Gender { get; set; }

        public bool IsInRole(string role)
        {
            // Case-insensitive match; a null Roles yields false instead of throwing.
            return Roles?.Any(i => string.Equals(i, role, StringComparison.OrdinalIgnoreCase)) == true;
        }
    }
}

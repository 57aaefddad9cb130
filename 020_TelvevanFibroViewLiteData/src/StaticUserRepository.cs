/*
 * Read-only user store built from a JSON array of UserInfo records and indexed by ID in a
 * dictionary. Load reads and deserializes the file at a path, the constructor builds the index,
 * and lookups go through TryGetUserInfo. Of all user types, it reports support only for "Forms".
 */
using Telvevan.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Data
{
    public class StaticUserRepository : IUserRepository
    {
        const string SUPPORTED_TYPE = "Forms";
        /// <summary>
        /// Keyed by UserInfo.ID. ToDictionary throws on a duplicate or null ID, so one such entry
        /// makes the whole load fail.
        /// </summary>
        IDictionary<string, UserInfo> _dic;

        public static StaticUserRepository Load(string path)
        {
            Guard.NotNull(path, nameof(path));
            var usersFile = new FileInfo(path);
            // A missing file raises FileNotFoundException rather than producing an empty
            // repository.
            if (usersFile.Exists)
            {
                return new StaticUserRepository(Newtonsoft.Json.JsonConvert.DeserializeObject<IEnumerable<UserInfo>>(File.ReadAllText(path)));
            }

            throw new FileNotFoundException(path);
        }

        public StaticUserRepository(IEnumerable<UserInfo> users)
        {
            Guard.NotNull(users, nameof(users));
            _dic = users.ToDictionary(u => u.ID);
        }

        public bool TryGetUserInfo(string uid, out IUser user)
        {
            // Uses the default string comparer, so the match is exact and case-sensitive; a null
            // uid makes TryGetValue throw.
            if (_dic.TryGetValue(uid, out UserInfo userInfo))
            {
                user = userInfo;
                return true;
            }

            user = null;
            return false;
        }

        public Task Add(IUser user)
        {
            throw new NotImplementedException();
        }

        public bool IsSupported(string type)
        {
            // Ordinal, case-sensitive comparison, so "forms" is not supported.
            return string.Equals(SUPPORTED_TYPE, type);
        }

        public Task<bool> Update(IEnumerable<IUser> user)
        {
            throw new NotImplementedException();
        }
    }
}

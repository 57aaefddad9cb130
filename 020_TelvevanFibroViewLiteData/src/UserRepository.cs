/*
 * Stateless IUserRepository implementation with only a parameterless constructor and the four
 * interface members.
 */
using Telvevan.Core;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
namespace Telvevan.FibroViewLite.Data
{
    public class UserRepository : IUserRepository
    {
        #region Public Constructors

        public UserRepository()
        {
        }

        #endregion Public Constructors

        #region Public Methods

        public Task Add(IUser user)
        {
            throw new NotImplementedException();
        }

        public bool IsSupported(string type)
        {
            throw new NotImplementedException();
        }

        public bool TryGetUserInfo(string uid, out IUser user)
        {
            throw new NotImplementedException();
        }

        public Task<bool> Update(IEnumerable<IUser> user)
        {
            throw new NotImplementedException();
        }

        #endregion Public Methods
    }
}

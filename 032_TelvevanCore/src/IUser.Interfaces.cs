/*
 * Declares a user with ID, name, type, roles and gender. It also declares a user repository that
 * looks users up by ID through a try pattern, adds users, updates batches and reports whether it
 * handles a user type.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.Core
{
    public interface IUser
    {

        #region Methods

        string ID { get; }

        string Name { get; }

        string Type { get; }



        bool IsInRole(string role);

        #endregion Methods

        #region Properties

        IEnumerable<string> Roles { get; }

        Data.Gender Gender { get; }

        #endregion Properties
    }

    public interface IUserRepository
    {
        bool TryGetUserInfo(string uid, out IUser user);

        Task Add(IUser user);

        bool IsSupported(string type);

        Task<bool> Update(IEnumerable<IUser> user);
    }
}

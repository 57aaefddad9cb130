/*
 * Checks a user id and password against an IUserRepository and reports the outcome as an
 * AuthenticateResult. The user is looked up, it must be a UserInfo, and the password is compared
 * exactly. Exceptions during lookup or comparison become an Error result carrying the exception
 * message. The Guard checks run before the try, so an empty id or password still throws
 * ArgumentNullException instead of returning Error.
 */
using Telvevan.Core;
using System;

namespace Telvevan.FibroViewLite.Data
{
    public class IdentityService : IIdentityService
    {
        IUserRepository _userRepo;

        public IdentityService(IUserRepository userRepo)
        {
            _userRepo = userRepo;
        }  
        
        public AuthenticateResult Authenticate(string id, string password)
        {
            Guard.NotNull(id, nameof(id));
            Guard.NotNull(password, nameof(password));
            try
            {
                // A user who is found but is not a UserInfo is reported as not found.
                if (_userRepo.TryGetUserInfo(id, out IUser user) && user is UserInfo)
                {
                    if (this.MatchPassword(password, (user as UserInfo).Password))
                    {
                        return AuthenticateResult.Success(id, user);
                    }

                    return AuthenticateResult.WrongPassword(id);
                }

                return AuthenticateResult.UserNotFound(id);
            }
            catch(Exception ex)
            {
                return AuthenticateResult.Error(ex.Message, id);
            }
        }

        private bool MatchPassword(string psw1, string psw2)
        {
            // This is an ordinal, case-sensitive comparison of the given text with the stored
            // value.
            return string.Equals(psw1, psw2);
        }
    }

    public class AuthenticateResult
    {
        /// <summary>
        /// UserNotFound is 0, so it is also the value of an unset ResultEnum.
        /// </summary>
        public enum ResultEnum
        {
            UserNotFound = 0,
            Success = 1,
            WrongPassword = 2,
            Error = 3
        }

        /// <summary>
        /// Only a Success result carries the user, and only an Error result carries a message.
        /// </summary>
        public AuthenticateResult(ResultEnum result, string username, IUser user = null, string message = null)
        {
            Result = result;
            Username = username;
            UserInfo = user;
            Message = message;
        }

        public ResultEnum Result { get; private set; }
        public IUser UserInfo { get; private set; }
        public string Username{ get; private set; }
        public string Message { get; private set; }

        public static AuthenticateResult UserNotFound(string username)
        {
            return new AuthenticateResult(ResultEnum.UserNotFound, username);
        }

        public static AuthenticateResult WrongPassword(string username)
        {
            return new AuthenticateResult(ResultEnum.WrongPassword, username);
        }

        public static AuthenticateResult Error(string message, string username)
        {
            return new AuthenticateResult(ResultEnum.Error, username,null,message);
        }

        public static AuthenticateResult Success(string username,IUser user)
        {
            return new AuthenticateResult(ResultEnum.Success, username, user);
        }
    }
}

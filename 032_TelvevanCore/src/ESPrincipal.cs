/*
 * A GenericPrincipal built from identity and roles that also keeps an IUser, exposed read-only as
 * ESUser.
 */
using System.Security.Principal;

namespace Telvevan.Core
{
    public class ESPrincipal : GenericPrincipal
    {
        private IUser _user;

        public ESPrincipal(IUser user,IIdentity identity, string[] roles) : base(identity, roles)
        {
            ESUser = user;
        }

        public IUser ESUser { get=>_user; private set=>_user=value; }
    }
}

using System.Threading.Tasks;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public static class UserManagerExtensions
    {
        /// <summary>
        /// Records a change the program made on the user's behalf (e.g. a report left because of a
        /// missing consent) in the audit log, as the screens record their own operations.
        /// </summary>
        public static Task SystemChangedMessage(this IUserManager userManager, string message)
        {
            return userManager.CreateAuditLog(new AuditLog { Place = "系统", Operate = message, Result = "成功" });
        }
    }
}

/*
 * Synchronous contract, unlike the Task-based services beside it: one call takes the credentials
 * and returns an AuthenticateResult.
 */
using System.Runtime.CompilerServices;
namespace Telvevan.FibroViewLite.Data
{
    /// <summary>
    /// #### 认证用户名和密码
    /// </summary>
    public interface IIdentityService
    {
        AuthenticateResult Authenticate(string username, string password);
    }
}

/*
 * Flat holder of a session id plus user id, user name, role name and role code.
 */
namespace Telvevan.FibroViewLite.ViewModels
{
    public class LogUserInfo
    {
        public string SessionId { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string RoleName { get; set; }
        public string RoleCode { get; set; }
    }
}

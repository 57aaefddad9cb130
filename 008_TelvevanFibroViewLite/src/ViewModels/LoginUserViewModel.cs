/*
 * Plain user record with id, account, name, role code and role name, and creation and update times
 * kept as strings; it has no password field.
 */
namespace Telvevan.FibroViewLite.ViewModels
{
    public class LoginUserViewModel
    {
        public int ID { get; set; }
        public string Account { get; set; }
        public string Name { get; set; }
        public string RoleCode { get; set; }
        public string RoleName { get; set; }
        public string CreateTime { get; set; }
        public string UpdateTime { get; set; }
    }
}

/*
 * User record with id, account, name, two password fields, role code and role name, an extend id,
 * and creation and update times as strings.
 */
namespace Telvevan.FibroViewLite.ViewModels
{
    public class UserViewModel_old
    {
        public int ID { get; set; }
        public string Account { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public string Password2 { get; set; }
        public string RoleCode { get; set; }
        public string RoleName { get; set; }
        public string ExtendID { get; set; }
        public string CreateTime { get; set; }
        public string UpdateTime { get; set; }

    }
}

/*
 * Role record with id, code, name, and creation and update times as strings.
 */
namespace Telvevan.FibroViewLite.ViewModels
{
    public class RoleViewModel
    {
        public int ID { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string CreateTime { get; set; }
        public string UpdateTime { get; set; }
    }
}

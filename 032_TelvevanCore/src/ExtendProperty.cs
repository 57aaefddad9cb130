/*
 * Groups a user, an institution and an institution id in one object.
 */
namespace Telvevan.Core
{
    public class ExtendProperty
    {
        public UserInfo User { get; set; }
        public Institution Institution { get; set; }
        public string InstitutionId { get; set; }
    }
}

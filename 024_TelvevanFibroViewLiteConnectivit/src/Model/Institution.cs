/*
 * Holds an institution record with its names, a category and a separate string id next to the
 * integer Id.
 */
namespace Telvevan.FibroViewLite.Connectivity.Model
{
    public class Institution
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
        public string ESInstituionId { get; set; }
        public Category Category { get; set; }
        public string ShortName { get; set; }
    }
}

/*
 * Holds an operator record with an id, name, title and a pass string; exams refer to it.
 */
namespace Telvevan.FibroViewLite.Connectivity.Model
{
    public class Operator
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string ESPass { get; set; }
    }
}

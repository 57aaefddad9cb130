/*
 * Holds a physician record shaped like Operator; exams use it for the referring physician.
 */
namespace Telvevan.FibroViewLite.Connectivity.Model
{
    public class Physician
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Title { get; set; }

        public string ESPass { get; set; }
    }
}

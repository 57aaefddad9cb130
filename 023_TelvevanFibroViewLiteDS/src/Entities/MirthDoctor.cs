/*
 * Doctor reference with a uid and a name, nested in MirthPatient.
 */
namespace Telvevan.FibroViewLite.DS.Entities
{
    public class MirthDoctor
    {
        public string uid { get; set; }

        public string name { get; set; }

    }

}

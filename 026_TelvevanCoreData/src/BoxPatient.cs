namespace Telvevan.Core.Data
{
    /// <summary>
    /// Patient as the box writes it into exam.json (BOXExam.Patient).
    /// </summary>
    public class BoxPatient
    {
        public string UID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }
}

namespace Telvevan.Core.Data
{
    /// <summary>
    /// Operator as the box writes it into exam.json (BOXExam.Operator).
    /// </summary>
    public class BOXOperator
    {
        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }
}

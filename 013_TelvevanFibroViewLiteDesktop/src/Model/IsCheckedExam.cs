/*
 * Pairs an exam identifier with whether it is checked.
 */
namespace Telvevan.FibroViewLite.Desktop.Model
{
    public class IsCheckedExam
    {
        public string ExamUID { get; set; }
        public bool IsChecked { get; set; }
    }
}

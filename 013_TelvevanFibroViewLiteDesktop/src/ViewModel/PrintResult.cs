namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    /// <summary>
    /// The outcome of printing one exam's report in a batch print.
    /// </summary>
    public class PrintResult
    {
        public string ExamId { get; set; }

        public string Content { get; set; }

        public bool Success { get; set; }
    }
}

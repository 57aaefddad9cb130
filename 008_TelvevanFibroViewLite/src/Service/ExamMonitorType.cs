namespace Telvevan.FibroViewLite.Service
{
    /// <summary>
    /// Why the exam monitor reports exams: Raw for those found in staging at start, New for a file
    /// that arrived, Replace for a file that changed, Delete for a file that was removed.
    /// </summary>
    public enum ExamMonitorType
    {
        Raw,
        New,
        Replace,
        Delete
    }
}

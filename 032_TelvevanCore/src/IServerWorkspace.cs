/*
 * Adds server folders to the base workspace: backup, staging, data solution, monitoring, content,
 * publish, database and report roots, each as a DirectoryInfo.
 */
namespace Telvevan.Core
{
    public interface IServerWorkspace:IWorkspace
    {
        System.IO.DirectoryInfo BackupRoot { get; }

        System.IO.DirectoryInfo StagingRoot { get; }

        System.IO.DirectoryInfo DataSolutionRoot { get; }

        System.IO.DirectoryInfo MonitoringRoot { get; }


        System.IO.DirectoryInfo ContentRoot { get; }

        System.IO.DirectoryInfo PublishRoot { get; }

        System.IO.DirectoryInfo DatabaseRoot { get; }

        System.IO.DirectoryInfo ReportRoot { get; }
    }
}

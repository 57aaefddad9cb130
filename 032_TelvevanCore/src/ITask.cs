/*
 * Declares a task that reports whether it can run and then runs, both steps returning an
 * ITaskResult.
 */
namespace Telvevan.Core
{
   public interface ITask
    {
        Connectivity.ITaskResult CanExecute();

        Connectivity.ITaskResult Execute();
    }
}

using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Connectivity.Tasks
{
    /// <summary>
    /// A simple interface to conduct the execution of a task.
    /// </summary>
    /// <remarks>
    /// 	<para>
    /// A logic task is intended to allow external developer
    /// to run whatever they want to run, using the existing 
    /// logic FS Connect offers. 
    /// </para>
    /// 	<para>
    /// Loosely coupling a task with the actual application it 
    /// runs in could decouple failures and exceptions 
    /// from the core service.
    /// </para>
    /// </remarks>
    public interface ITask
	{
		/// <summary>
		/// The unique name of this task
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Check if all the preconditions for running 
		/// this task (executing this method) are all
		/// met. Use this method to return early if any
		/// precondition is met.
		/// </summary>
		/// <returns></returns>
		/// <remarks>
		///  	<para>
		/// For instance, the export task wants to make 
		/// sure the export target is writable before 
		/// extracting any data.
		/// </para>
		/// 	<para>
		/// Implementation codes may not be general,
		/// an proper logger must be bound to identify 
		/// potential failures.
		/// </para>
		/// </remarks>
		ITaskResult CanExecute();

		/// <summary>
		/// Execute the logical task intended to do
		/// </summary>
		/// <returns></returns>
		/// <remarks>
		///  	<para>
		/// For instance, the export task will try to
		/// extract data and serialize it into an external file.
		/// </para>
		/// </remarks>
		ITaskResult Execute();
	}
}

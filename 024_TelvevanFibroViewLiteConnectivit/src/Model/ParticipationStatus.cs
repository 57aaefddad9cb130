/*
 * Participation states with stored values 1, 2 and 3, so the default value 0 has no named member.
 */
namespace Telvevan.FibroViewLite.Connectivity.Model
{
	public enum ParticipationStatus
	{
		Registered = 1,
		CheckedIn = 2,
		Completed = 3
	}
}

namespace Telvevan.FibroViewLite.Connectivity.Model
{
	/// <summary>
	/// Body of the ES Cloud event post: the event's new status, sent camel-cased as
	/// {"status":"Completed"} (the status the worklist listener reads from EventDto).
	/// </summary>
	public class EventStatusPayload<T>
	{
		public EventStatusPayload(T status)
		{
			Status = status;
		}

		public T Status { get; set; }
	}
}

namespace Telvevan.FibroViewLite.Connectivity.Model
{
	/// <summary>
	/// Body format of an outgoing request; None means no body.
	/// </summary>
	public enum ContentTypes
	{
		None,
		FormData,
		XWwwFormUrlencoded,
		PlainText,
		Json,
		Xml
	}
}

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
		Xml,

		// Names the HTTP task uses for the members above.
		APPLICATION_JSON = Json,
		TEXT_XML = Xml,
		TEXT_PLAIN = PlainText,
		URL_ENCODED = XWwwFormUrlencoded,
		FORM_URLENCODED = XWwwFormUrlencoded
	}
}

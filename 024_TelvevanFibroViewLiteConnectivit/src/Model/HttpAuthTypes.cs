namespace Telvevan.FibroViewLite.Connectivity.Model
{
	/// <summary>
	/// How a request is authenticated; NoAuth sends no credentials.
	/// </summary>
	public enum HttpAuthTypes
	{
		NoAuth,
		BasicAuth,
		BearerToken,

		// Names the HTTP task uses for the members above.
		Basic = BasicAuth,
		Bearer = BearerToken
	}
}

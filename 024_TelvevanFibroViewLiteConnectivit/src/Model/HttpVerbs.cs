/*
 * Lists HTTP request methods; PATCH and CONNECT are not among them.
 */
namespace Telvevan.FibroViewLite.Connectivity.Model
{
	public enum HttpVerbs
	{
		GET,
		PUT,
		POST,
		DELETE,
		HEAD,
		OPTIONS,
		TRACE,
	}
}

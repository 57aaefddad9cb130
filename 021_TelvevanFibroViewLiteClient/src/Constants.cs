/*
 * Defines the shared configuration key name for the server endpoint.
 */
namespace Telvevan.FibroViewLite.Client
{
    /// <summary>
    ///     约定常量
    /// </summary>
    public static class Constants
    {
        public const string EndpointConfigKey = "Server.EndPoint";
    }
}

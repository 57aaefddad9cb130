/*
 * Holds three settable wrapped database providers: one for connectivity data, one for its logs and
 * one for Fsconnect channels.
 */
namespace Telvevan.FibroViewLite.Connectivity
{
    public class ConnectivityDBProviders : IConnectivityDBProviders
    {
        public ConnectivityDBProvider ConnectivityDBProvider { get; set; }

        public ConnectivityDBProvider ConnectivityLogDBProvider { get; set; }

        public ConnectivityDBProvider FsconnectChannelDBProvider { get; set; }
    }
}

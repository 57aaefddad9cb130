// Stand-in for Topshelf: the names of the service, handed to ConstructUsing and to the install callbacks.
namespace Topshelf
{
    public interface HostSettings
    {
        string Name { get; }
        string DisplayName { get; }
        string Description { get; }
        string ServiceName { get; }
    }

    public interface InstallHostSettings : HostSettings
    {
    }

    internal sealed class ServiceSettings : InstallHostSettings
    {
        public string Name => ServiceName;
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string ServiceName { get; set; }
    }
}

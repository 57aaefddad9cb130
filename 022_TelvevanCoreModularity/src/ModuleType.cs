namespace Telvevan.Core.Modularity
{
    /// <summary>
    /// Flags values combine, e.g. Service | View is 3.
    /// </summary>
    [System.Flags]
    public enum ModuleType 
    {
        Default = 0,
        Service = 1,
        View = 2,
        Plugin = 4,

        // Names the modules use: aliases where one of the above is meant, else the next free bits.
        UI = View,
        ServerSide = Service,
        ApiHost = Service,
        Both = Service | View,
        ClientAndServer = Service | View,
        Application = 8,
        Business = 16,
        Center = 32,
        Core = 64,
        General = 128,
        Open = 256,
        Specialized = 512,
        Utility = 1024
    }
}

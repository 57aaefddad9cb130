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
        Plugin = 4
    }
}

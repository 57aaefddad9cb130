namespace Telvevan.Core.Modularity 
{
    /// <summary>
    /// No member has the value zero; values combine, e.g. Server | Client is 3.
    /// </summary>
    [System.Flags]
    public enum StartupEnvironment
    {
        Server = 1,
        Client = 2,
        ModuleTestingTool = 4,
    }
}

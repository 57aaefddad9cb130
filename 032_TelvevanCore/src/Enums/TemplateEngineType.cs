namespace Telvevan.Core.Enums
{
    /// <summary>
    /// Zero is DotLiquid, so an unset engine uses DotLiquid templates.
    /// </summary>
    public enum TemplateEngineType
    {
        //DotLiquid
        DotLiquid = 0,

        RazorEngine = 1, 

        // Razor templates are C#.
        CSharp = RazorEngine,
    }
}

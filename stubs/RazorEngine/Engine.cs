// Stand-in for the RazorEngine package (not served): Engine.Razor, the shared template service.
using RazorEngine.Templating;

namespace RazorEngine
{
    public static class Engine
    {
        public static IRazorEngineService Razor { get; } = new RazorEngineService();
    }
}

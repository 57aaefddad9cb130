/*
 * Holds one renderer registration: its name, the renderer, a display name, and the Format and
 * Template values that ExportService.RegisterRenderer sets after construction.
 */
namespace Telvevan.Core
{
    public class RendererModel
    {
        public RendererModel(string name, IReportRenderer renderer,string displayName = null)
        {
            Name = name;
            Renderer = renderer;
            // Only null falls back to the name; an empty display name is kept as given.
            DisplayName = displayName == null ? name : displayName;
        }

        public string Name { get; private set; }
        public IReportRenderer Renderer { get; private set; }
        public bool IsActive { get; private set; }
        public string DisplayName { get; private set; }
        public string Format { get; set; }
        public string Template { get; set; }
    }
}

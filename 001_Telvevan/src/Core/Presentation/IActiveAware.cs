namespace Telvevan.Core.Presentation
{
    /// <summary>
    /// A view model that the shell tells when its view becomes the selected one in a region.
    /// </summary>
    public interface IActiveAware
    {
        bool IsActive { get; set; }
    }
}

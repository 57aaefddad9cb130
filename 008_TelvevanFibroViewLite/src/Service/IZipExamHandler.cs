using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Service
{
    /// <summary>
    /// ZipEntryLoader handlers run once per entry of the archive; Import handlers run once the
    /// archive has been read, in ExecuteOrder.
    /// </summary>
    public enum HandlerType
    {
        Import,
        ZipEntryLoader
    }

    /// <summary>
    /// One step of loading a .fibx archive (see FibxLoader).
    /// </summary>
    public interface IZipExamHandler
    {
        HandlerType Type { get; }

        Task Handle(LoadContext context);

        int ExecuteOrder { get; }
    }
}

// Stand-in for Microsoft.Owin.StaticFiles (Katana): the request path and file system shared by the file server's parts.
using Microsoft.Owin.FileSystems;

namespace Microsoft.Owin.StaticFiles.Infrastructure
{
    public class SharedOptions
    {
        public SharedOptions()
        {
            RequestPath = PathString.Empty;
        }

        public PathString RequestPath { get; set; }

        public IFileSystem FileSystem { get; set; }
    }

    public abstract class SharedOptionsBase<T>
    {
        /// <summary>
        /// A null sharedOptions is stored here and fails on first use of RequestPath or FileSystem,
        /// while Katana throws ArgumentNullException in this constructor.
        /// </summary>
        protected SharedOptionsBase(SharedOptions sharedOptions)
        {
            SharedOptions = sharedOptions;
        }

        protected SharedOptions SharedOptions { get; private set; }

        public PathString RequestPath
        {
            get => SharedOptions.RequestPath;
            set => SharedOptions.RequestPath = value;
        }

        public IFileSystem FileSystem
        {
            get => SharedOptions.FileSystem;
            set => SharedOptions.FileSystem = value;
        }
    }
}

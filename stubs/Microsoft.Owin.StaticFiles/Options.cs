// Stand-in for Microsoft.Owin.StaticFiles (Katana): the options of the static file, directory browser, default files
// and file server middleware.
using System.Collections.Generic;
using Microsoft.Owin.StaticFiles.ContentTypes;
using Microsoft.Owin.StaticFiles.DirectoryFormatters;
using Microsoft.Owin.StaticFiles.Infrastructure;

namespace Microsoft.Owin.StaticFiles
{
    public class StaticFileOptions : SharedOptionsBase<StaticFileOptions>
    {
        public StaticFileOptions()
            : this(new SharedOptions())
        {
        }

        public StaticFileOptions(SharedOptions sharedOptions)
            : base(sharedOptions)
        {
            ContentTypeProvider = new FileExtensionContentTypeProvider();
            DefaultContentType = "application/octet-stream";
        }

        public IContentTypeProvider ContentTypeProvider { get; set; }

        public string DefaultContentType { get; set; }

        public bool ServeUnknownFileTypes { get; set; }
    }

    public class DirectoryBrowserOptions : SharedOptionsBase<DirectoryBrowserOptions>
    {
        public DirectoryBrowserOptions()
            : this(new SharedOptions())
        {
        }

        public DirectoryBrowserOptions(SharedOptions sharedOptions)
            : base(sharedOptions)
        {
            Formatter = new HtmlDirectoryFormatter();
        }

        public IDirectoryFormatter Formatter { get; set; }
    }

    public class DefaultFilesOptions : SharedOptionsBase<DefaultFilesOptions>
    {
        public DefaultFilesOptions()
            : this(new SharedOptions())
        {
        }

        public DefaultFilesOptions(SharedOptions sharedOptions)
            : base(sharedOptions)
        {
            DefaultFileNames = new List<string> { "default.htm", "default.html", "index.htm", "index.html" };
        }

        public IList<string> DefaultFileNames { get; set; }
    }

    public class FileServerOptions : SharedOptionsBase<FileServerOptions>
    {
        public FileServerOptions()
            : base(new SharedOptions())
        {
            StaticFileOptions = new StaticFileOptions(SharedOptions);
            DirectoryBrowserOptions = new DirectoryBrowserOptions(SharedOptions);
            DefaultFilesOptions = new DefaultFilesOptions(SharedOptions);
            EnableDefaultFiles = true;
        }

        public StaticFileOptions StaticFileOptions { get; private set; }

        public DirectoryBrowserOptions DirectoryBrowserOptions { get; private set; }

        public DefaultFilesOptions DefaultFilesOptions { get; private set; }

        public bool EnableDirectoryBrowsing { get; set; }

        public bool EnableDefaultFiles { get; set; }
    }
}

/*
 * Fixes the desktop client's working folders under one hard-coded root and creates the conf,
 * images and templates subfolders when the workspace is constructed.
 */
using System.IO;
using Telvevan.Core;

namespace Telvevan.FibroViewLite.Client
{
    public class ClientWorkspace : Workspace, IClientWorkspace
    {
        const string DEFAULT_ROOT = @"C:\telvevan\velmetecconnect\desktop";
        public override DirectoryInfo Root { get; }
        public override DirectoryInfo ConfigRoot { get; }
        public DirectoryInfo ImageExportRoot { get; private set; }
        public DirectoryInfo TemplateRoot { get; private set; }

        public ClientWorkspace(ILogger log) : base(log)
        {
            Root = EnsureDirectory(DEFAULT_ROOT);
            // CreateSubdirectory leaves an existing folder in place, so a second workspace built
            // on the same machine reuses the same folders.
            ConfigRoot = Root.CreateSubdirectory("conf");
            ImageExportRoot = Root.CreateSubdirectory("images");
            TemplateRoot = Root.CreateSubdirectory("templates");
        }
    }
}

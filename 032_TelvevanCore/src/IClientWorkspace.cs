/*
 * Adds client folders for exported images and templates to the base workspace.
 */
namespace Telvevan.Core
{
    public interface IClientWorkspace: IWorkspace
    {
        System.IO.DirectoryInfo ImageExportRoot { get; }

        System.IO.DirectoryInfo TemplateRoot { get; }

      
    }
}

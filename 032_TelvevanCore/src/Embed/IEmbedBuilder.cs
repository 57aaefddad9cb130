/*
 * Declares a fluent builder that gathers assembly resources by namespace, extension and folder and
 * returns them either flat or as a hierarchy. A resolver maps assembly paths to resource names,
 * roots and folders, and an internal filter decides whether each item is included.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Telvevan.Core.Embed
{
    public interface IEmbedBuilder
    {
        IEmbedBuilder WithNamespace(string @namespace);

        IEmbedBuilder WithResourceResolver(IResourceResolver resourceResolver);

        IEmbedBuilder WithExtensions(params string[] extensions);

        IEmbedBuilder InFolder(string folder);

        IEnumerable<ResourceItem> Retrieve();

        IEnumerable<HierarchicalResourceItem> RetrieveAsHierarchy();
    }

    internal interface IResourceFilter
    {
        bool Include(ResourceItem item);
    }

    public interface IResourceResolver
    {
        void SetNamespace(string @namespace);

        string GetResourceName(Assembly assembly, string resourcePath);

        string GetRoot(Assembly assembly);

        IEnumerable<string> GetFolders(Assembly assembly, string resourcePath);
    }
}

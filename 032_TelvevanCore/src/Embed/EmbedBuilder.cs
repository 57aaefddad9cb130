/*
 * Fluent builder that lists an assembly's embedded resources as ResourceItem objects, either flat
 * or as a name-sorted tree. Configuration calls store a namespace, an optional resolver and a list
 * of filters. Retrieve asks the resolver to split each manifest name into folders, name and root,
 * and keeps the items that all filters accept. RetrieveAsHierarchy consumes Retrieve and threads
 * each item into a tree under a synthetic root, so configuration must finish before either result
 * is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Telvevan.Core.Enums;

namespace Telvevan.Core.Embed
{
    public class EmbedBuilder : IEmbedBuilder
    {
        private const string Separator = ".";
        private readonly Assembly assembly;
        private IResourceResolver resourceResolver;
        private IList<IResourceFilter> filters;
        private IEnumerable<string> folders;
        private string @namespace;

        internal EmbedBuilder(Assembly assembly)
        {
            this.assembly = assembly
                ?? throw new ArgumentNullException(nameof(assembly));
        }

        public static IEmbedBuilder FromAssembly<TType>()
        {
            return new EmbedBuilder(typeof(TType).Assembly);
        }

        public static IEmbedBuilder FromAssembly(Type type)
        {
            return new EmbedBuilder(type.Assembly);
        }

        public static IEmbedBuilder FromAssembly(Assembly assembly)
        {
            return new EmbedBuilder(assembly);
        }

        private string Namespace
        {
            // Defaults lazily to the assembly's simple name and caches it, so the default resolver
            // strips that prefix unless WithNamespace runs.
            get => @namespace ?? (@namespace = assembly?.GetName()?.Name);
            set => @namespace = value;
        }

        private IResourceResolver ResourceResolver
        {
            // Without a supplied resolver, a fresh default is built on every access from the
            // current Namespace. It is not stored, so settings reach it only through Namespace.
            get => resourceResolver
                ?? new DefaultResourceResolver(Separator, Namespace);
            set => resourceResolver = value;
        }

        private IList<IResourceFilter> Filters
        {
            get => filters ?? (filters = new List<IResourceFilter>());
            set => filters = value;
        }

        private IEnumerable<string> Folders
        {
            get => folders ?? (folders = Enumerable.Empty<string>());
            set => folders = value;
        }

        public IEmbedBuilder WithNamespace(string @namespace)
        {
            Namespace = @namespace;
            // A supplied resolver gets the namespace here, while the default one picks it up from
            // Namespace when it is next built. A resolver passed to WithResourceResolver
            // afterwards does not receive this namespace.
            ResourceResolver.SetNamespace(@namespace);
            return this;
        }

        public IEmbedBuilder WithResourceResolver(IResourceResolver resourceResolver)
        {
            ResourceResolver = resourceResolver;
            return this;
        }

        public IEmbedBuilder WithExtensions(params string[] extensions)
        {
            return WithExtensions(extensions.AsEnumerable());
        }

        public IEmbedBuilder WithExtensions(IEnumerable<string> extensions)
        {
            // Each call adds one OR-filter over its extensions, and Retrieve requires every filter
            // to pass. So WithExtensions(".json", ".xml") keeps either type, but two separate
            // calls keep only names ending with both.
            Filters.Add(new AnyCompositeResourceFilter(
                extensions.Select(e => new ExtensionResourceFilter(e))));
            return this;
        }

        public IEmbedBuilder InFolder(string folder)
        {
            // Folders keeps only the last folder, which RetrieveAsHierarchy uses to skip one
            // level, but every call still adds its own filter.
            Folders = new[] { folder };
            Filters.Add(new FolderResourceFilter(folder));
            return this;
        }

        public IEnumerable<ResourceItem> Retrieve()
        {
            var resourceNames = assembly.GetManifestResourceNames();
            foreach (var resourceName in resourceNames)
            {
                var resourceItemName = ResourceResolver.GetResourceName(assembly, resourceName);
                if (string.IsNullOrWhiteSpace(resourceItemName))
                {
                    continue;
                }
                var folders = ResourceResolver.GetFolders(assembly, resourceName);
                string root = ResourceResolver.GetRoot(assembly);
                var item = new ResourceItem(assembly, resourceName,
                    folders, resourceItemName, root);

                // With no filters, All returns true and every named resource is kept.
                if (Filters.All(f => f.Include(item)))
                {
                    yield return item;
                }
            }
        }

        public IEnumerable<HierarchicalResourceItem> RetrieveAsHierarchy()
        {
            var comparer = new ResourceItemNameComparer<HierarchicalResourceItem>();
            string root = ResourceResolver.GetRoot(assembly);
            var hierarchy = new HierarchicalResourceItem(assembly,
                null, "<<root>>", null, root);
            foreach (var item in Retrieve())
            {
                var h = hierarchy;
                // Union also removes duplicates, so repeated folder names, or a folder equal to
                // the file name, shorten the chain.
                var parts = item.Folders.Union(new[] { item.Name }).ToList();
                string xpath = string.Empty;
                for (int i = 0; i < parts.Count; i++)
                {
                    var part = parts[i];
                    // Builds the dotted path so far. For parts Views and Home the values are
                    // Views, then Views.Home; the Trim removes the dot that Join puts before the
                    // first part.
                    xpath = string.Join(Separator, xpath, part).Trim(Separator[0]);
                    var newHItem = new HierarchicalResourceItem(item.Assembly,
                        xpath, part, h == hierarchy ? null : h, root);
                    if (h.Children.Contains(newHItem, comparer))
                    {
                        // Descends into the existing node with a case-insensitive name match, so
                        // items that share a folder merge under one branch.
                        h = h.Children.Single(c => string.Compare(c.Name, newHItem.Name, true) == 0);
                    }
                    else
                    {
                        h.Children.Add(newHItem);
                        h = newHItem;
                    }
                }
            }
            OrderHierarchy(hierarchy, comparer);
            var result = hierarchy.Children;
            // After InFolder, the single top folder is dropped and its children are returned
            // instead. Otherwise the root's children are returned as they are.
            return Folders.Count() > 0 ? result.SelectMany(i => i.Children) : result;
        }

        private void OrderHierarchy(HierarchicalResourceItem item, IComparer<HierarchicalResourceItem> comparer)
        {
            if (item?.Children?.Count > 0)
            {
                item.Children.Sort(comparer);
                foreach (var child in item.Children)
                {
                    OrderHierarchy(child, comparer);
                }
            }
        }
    }
}

/*
 * Supplies a Description whose text comes from a resource type when the attribute is read, falling
 * back to the key in square brackets.
 */
using System.ComponentModel;
using System.Resources;

namespace Telvevan.Core
{
    public class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        readonly string _resourceKey;
        readonly ResourceManager _resource;

        public LocalizedDescriptionAttribute(string resourceKey, System.Type resourceType)
        {
            _resource = new ResourceManager(resourceType);
            _resourceKey = resourceKey;
        }

        public override string Description
        {
            get
            {
                // The lookup runs on every read and uses the current UI culture; a missing or
                // empty entry for key "Title" yields "[Title]".
                string displayName = _resource.GetString(_resourceKey);

                if (!string.IsNullOrEmpty(displayName))
                {
                    return displayName;
                }

                return string.Format("[{0}]", _resourceKey);
            }
        }
    }
}

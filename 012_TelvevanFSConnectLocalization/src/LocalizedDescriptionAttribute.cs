using System.ComponentModel;
using System.Globalization;
using System.Resources;
using System.Collections.Generic;

namespace Telvevan.FSConnect.Localization
{
    /// <summary>
    /// LocalizedDescription attribute, used for Enum or field description
    /// </summary>
    public class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        private readonly string _resourceId;
        private readonly ResourceManager _resourceManager;

        /// <summary>
        /// One ResourceManager per resource type name is shared by all attribute instances, so its
        /// resource set cache is reused across attributes.
        /// </summary>
        private static Dictionary<string, ResourceManager> _cache = new Dictionary<string, ResourceManager>();
        private static readonly object _lockRoot = new object();
        
        /// <summary>
        /// Initializes a new instance of <see cref="LocalizedDescriptionAttribute"/> class.
        /// </summary>
        /// <param name="resourceKey">resource Key</param>
        /// <param name="resourceType">resource type</param>
        public LocalizedDescriptionAttribute(string resourceKey, System.Type resourceType)
        {
            string resourceTypeName = resourceType.FullName;

            // cache
            lock (_lockRoot)
            {
                if (!_cache.ContainsKey(resourceTypeName))
                {
                    // Entries are never removed; the dictionary grows with the number of distinct
                    // resource types used.
                    _cache.Add(resourceTypeName, new ResourceManager(resourceType));
                }
                _resourceManager = _cache[resourceTypeName];
            }

            _resourceId = resourceKey;
        }

        /// <summary>
        /// get the description resource value
        /// </summary>
        public override string Description { 
            get {
                // A missing key returns a marker string containing the key instead of null, so
                // gaps in translations show visibly in the UI.
                return this._resourceManager.GetString(this._resourceId, CultureInfo.CurrentUICulture) ?? "!!" + this._resourceId + " Not Found!!";
            }
        }
    }
}

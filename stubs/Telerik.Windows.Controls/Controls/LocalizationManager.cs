// Stand-in for Telerik UI for WPF (not served by any registry): the Telerik string localization. Manager is the
// current manager; GetStringOverride looks a key up in its ResourceManager (null when it has none).
using System.Globalization;
using System.Resources;

namespace Telerik.Windows.Controls
{
    public class LocalizationManager
    {
        public static LocalizationManager Manager { get; set; } = new LocalizationManager();

        public ResourceManager ResourceManager { get; set; }

        public virtual string GetStringOverride(string key)
        {
            return ResourceManager?.GetString(key, CultureInfo.CurrentUICulture);
        }
    }
}

/*
 * Lets a plugin supply its own metadata when registered without any.
 */
namespace Telvevan.FibroViewLite.Plugin
{
    public interface IPluginMetaDataProvider
    {
        PluginMetaData Get();
    }
}

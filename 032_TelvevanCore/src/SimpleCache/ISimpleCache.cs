/*
 * Declares a cache keyed either by type parameter or by string key, which can be cleared per type,
 * per key or entirely.
 */
namespace Telvevan.Core.SimpleCache
{
    public interface ISimpleCache
    {
        void Save<T>(T obj);

        T GetValue<T>();

        void Save(string key, object obj);

        T GetValue<T>(string key);

        void Clear<T>();

        void Clear(string key);

        void Clear();
    }
}

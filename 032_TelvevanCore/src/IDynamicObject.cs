/*
 * Declares a dictionary-backed object read by string index or KeyPath. It has typed getters for
 * enums, strings and ints, a generic get and set, and exposes the underlying dictionary.
 */
using System.Collections.Generic;

namespace Telvevan.Core
{
    public interface IDynamicObject
    {
        object this[string key] { get; set; }

        bool Contains(KeyPath key);

        TEnum GetEnumValue<TEnum>(KeyPath key) where TEnum : struct;

        string GetStringValue(KeyPath key);

        int GetIntValue(KeyPath key);


        T GetValue<T>(KeyPath key);

        void SetValue<T>(KeyPath key, T value);

        IDictionary<string, object> Value { get; }
    }
}

/*
 * Loads an instance configuration file and fills in whatever it lacks from a second, static
 * configuration file, saving the result when anything was added. MergeConfigNode walks both trees
 * recursively. Values already in the instance are kept, keys or properties missing from it are
 * copied from the static side, and arrays gain the static items they don't already hold. A changed
 * flag rises from every level, so Save runs only when the merge actually added something.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Telvevan.Core
{
       public class HybridConfiguration : Configuration
    {
        /// <summary>
        /// The base constructor loads the instance file before the static file is read and merged
        /// into it.
        /// </summary>
        public HybridConfiguration(string instanceConfigFile, string staticConfigFile = null) : base(instanceConfigFile)
        {
            var staticConfig = new Configuration(staticConfigFile);
            // The merge edits this object in place, so by the time the constructor returns,
            // callers see only the merged configuration.
            MergeConfig(staticConfig);
        }

        private void MergeConfig(IConfiguration staticConf)
        {
            var isChanged = false;
            MergeConfigNode(staticConf, this, out isChanged);
            // Set from the merge result, so it is false when nothing was added.
            IsDirty = isChanged;
            if (IsDirty)
            {
                Save();
            }
        }


        /// <summary>
        /// fromNode is the static side and toNode the instance side; it returns the node to store
        /// in toNode's place, and isChanged tells the caller whether to write it back.
        /// </summary>
        private object MergeConfigNode(object fromNode, object toNode, out bool isChanged)
        {

            isChanged = false;
            // Nothing on the static side, so the instance node is kept unchanged.
            if (fromNode == null)
            {
                return toNode;
            }

            // The instance lacks the value, so the static node is taken as it is, without a copy.
            if (toNode == null)
            {
                isChanged = true;
                return fromNode;
            }



            // Keys missing from the target get the static value by reference; existing keys are
            // merged recursively and replaced only when the child reports a change.
            if (fromNode is IDictionary<string, object> from && toNode is IDictionary<string, object> to)
            {
                foreach (var kvp in from)
                {

                    if (!to.ContainsKey(kvp.Key))
                    {
                        to.Add(kvp.Key, kvp.Value);
                        isChanged = true;
                    }
                    else
                    {

                        var r = MergeConfigNode(kvp.Value, to[kvp.Key], out var childChanged);
                        if (childChanged)
                        {
                            to[kvp.Key] = r;
                            isChanged = true;
                        }
                    }
                }
                return to;

            }
            else if (fromNode is JToken fromJson && toNode is JToken toJson)
            {
                // Missing properties are added as deep clones, so later edits to the instance tree
                // don't touch the static tree.
                if (fromJson.Type == JTokenType.Object && toJson.Type == JTokenType.Object)
                {
                    var fromInstance = (JObject)fromJson;
                    var toInstance = (JObject)toJson;
                    foreach (var prop in fromInstance.Properties())
                    {

                        var rh = toInstance.Property(prop.Name);
                        if (rh == null)
                        {
                            toInstance.Add(prop.Name, prop.Value.DeepClone());
                            isChanged = true;
                        }
                        else
                        {
                            var r = MergeConfigNode(prop.Value, rh.Value, out var childChanged);
                            if (childChanged)
                            {
                                rh.Value = (JToken)r;
                                isChanged = true;
                            }
                        }
                    }
                    return toInstance;
                }
                else if (fromJson.Type == JTokenType.Array && toJson.Type == JTokenType.Array)
                {
                    var fromInstance = (JArray)fromJson;
                    var toInstance = (JArray)toJson;
                    // An empty instance array is replaced by a copy of the whole static array.
                    if (toInstance.Count == 0)
                    {
                        isChanged = true;
                        return fromInstance.DeepClone();
                    }

                    var anyChanged = false;
                    // The copy starts with the instance items and gains each static item that is
                    // not DeepEquals to any of them; example: instance [1,2] and static [2,3] give
                    // [1,2,3] and a change.
                    var merged = new JArray(toInstance);
                    foreach (var item in fromInstance)
                    {

                        bool contains = false;
                        foreach (var hItem in toInstance)
                        {
                            if (JToken.DeepEquals(item, hItem))
                            {
                                contains = true;
                                break;
                            }
                        }
                        if (!contains)
                        {
                            merged.Add(item.DeepClone());
                            anyChanged = true;
                        }

                    }
                    if (anyChanged)
                    {
                        isChanged = true;
                        return merged;
                    }
                    // When nothing new was found, the original instance array is returned so the
                    // caller stores nothing.
                    return toInstance;

                }
                else if (fromJson.Type == JTokenType.Property && toJson.Type == JTokenType.Property)
                {
                    var fromInstance = (JProperty)fromJson;
                    var toInstance = (JProperty)toJson;
                    if (fromInstance.Name != toInstance.Name)
                    {
                        isChanged = true;
                        return fromJson.DeepClone();
                    }
                    var r = MergeConfigNode(fromInstance.Value, toInstance.Value, out var childChanged);
                    if (childChanged)
                    {
                        toInstance.Value = (JToken)r;
                        isChanged = true;
                    }
                    return toInstance;
                }
                else
                {
                    // Scalars and mismatched kinds, such as an object against an array, keep the
                    // instance value, so instance settings win over static ones.
                    return toJson;
                }
            }
            else
            {
                // Nodes that are neither dictionaries nor JSON tokens, or that are one of each,
                // keep the instance value.
                return toNode;
            }
        }

        /// <summary>
        /// Relies on object.Equals and GetHashCode, so x and obj must not be null.
        /// </summary>
        public class ObjectEqualityComparer : IEqualityComparer<object>
        {
            public bool Equals(object x, object y)
            {
                return x.Equals(y);
            }

            public int GetHashCode(object obj)
            {
                return obj.GetHashCode();
            }
        }
    }
}

/*
 * Wraps an object and reports whether its tracked properties have changed since it was wrapped.
 * The constructor fixes the tracked names and snapshots their values into a name-to-value digest.
 * IsDirty rebuilds the digest from the current object and compares the two as sets of key/value
 * pairs. Values are compared with their own Equals, so a mutable object changed in place, but not
 * replaced, can still compare equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Telvevan.FibroViewLite.Connectivity
{
  public class ObservableObject<T> : IObservableObject where T : class
  {
    public ObservableObject(T @object, params string[] observableFields)
    {
      Object = @object;
      // A null or empty name list falls back to every public instance property of the object's
      // runtime type without ObservableIgnore. That fallback is a lazy query, re-run on every
      // digest.
      ObservableFields = observableFields == null || observableFields.Count() <= 0
        ? @object.GetType()
          .GetProperties(BindingFlags.Instance | BindingFlags.Public)
          .Where(x => x.GetCustomAttribute<ObservableIgnoreAttribute>() == null)
          .Select(p => p.Name)
        : observableFields;

      if (!_objectFirstAssigned)
      {
        // The snapshot is taken here at construction and is never refreshed afterwards.
        _originalDigest = ComputeObjectDigest(@object);
        _objectFirstAssigned = true;
      }
    }

    public bool IsDirty
    {
      get
      {
        if (!_objectFirstAssigned) return false;

        var curDigest = ComputeObjectDigest(Object);

        return !CompareObjectDigest(curDigest, _originalDigest);
      }
    }

    public IEnumerable<string> ObservableFields
    {
      get;
    }

    public T Object
    {
      get;
      private set;
    }

    private IDictionary<string, object> ComputeObjectDigest(object obj)
    {
      if (obj != null)
      {
        var digest = new Dictionary<string, object>();
        var type = obj.GetType();
        foreach (var field in ObservableFields)
        {
          // Each tracked name must be a public property of obj's runtime type.
          var value = type.GetProperty(field).GetValue(obj);
          digest.Add(field, value);
        }

        return digest;
      }

      return null;
    }

    private bool CompareObjectDigest(IDictionary<string, object> digestA, IDictionary<string, object> digestB)
    {
      // Two null digests count as equal, but a null digest never equals a non-null one.
      if (digestA == null && digestB == null) return true;

      if (digestA != null && digestB != null)
      {
        var hashSetA = new HashSet<KeyValuePair<string, object>>(digestA);

        return hashSetA.SetEquals(digestB);
      }

      return false;
    }

    bool _objectFirstAssigned = false;

    // Original values will be used to compare with the latest one.
    IDictionary<string, object> _originalDigest;
  }
}

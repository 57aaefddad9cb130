/*
 * Marker that excludes a public property from ObservableObject's default change tracking.
 */
using System;

namespace Telvevan.FibroViewLite.Connectivity
{
  [AttributeUsage(AttributeTargets.Property)]
  public class ObservableIgnoreAttribute : Attribute
  {
    public ObservableIgnoreAttribute()
    {

    }
  }
}

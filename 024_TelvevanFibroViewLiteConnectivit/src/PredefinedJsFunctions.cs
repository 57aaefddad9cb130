/*
 * Static class that declares no members.
 */
namespace Telvevan.FibroViewLite.Connectivity
{
  static class PredefinedJsFunctions
  {
  }
}

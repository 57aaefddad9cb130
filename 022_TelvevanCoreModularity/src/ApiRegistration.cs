/*
 * Holds an API's id, assembly and routes; the route list is null until the first AddRoute or
 * Routes assignment, and assigning Routes copies the given sequence into a new list.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Telvevan.Core.Modularity
{
    public class Route
    {
        public string Name { get; set; }
        public string RouteTemplate { get; set; }
        public object Defaults { get; set; }
    }
    public class ApiRegistration
    {
        List<Route> _routes;
        public IEnumerable<Route> Routes { get { return _routes; } set { _routes = new List<Route>(value); }  }
        public Assembly Assembly { get; set; }
        public string Id { get; set; }

        public void AddRoute(Route route)
        {
            _routes = _routes ?? new List<Route>();
            _routes.Add(route);
        }
    }
}

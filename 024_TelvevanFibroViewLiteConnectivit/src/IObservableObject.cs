/*
 * Exposes a dirty flag and the names of the fields being observed.
 */
using Telvevan.Core;
using System.Collections.Generic;

namespace Telvevan.FibroViewLite.Connectivity
{
	public interface IObservableObject
	{
		bool IsDirty { get; }
		IEnumerable<string> ObservableFields { get; }
	}
}

/*
 * Editor view exposing its content string, an inbound flag and dirty state, raising OnSaved with a
 * string.
 */
using Telvevan.Core.Presentation;
using System;

namespace Telvevan.FibroViewLite.Connectivity.View
{
	public interface IEditorView : IView
	{
		bool IsDirty { get; }

		bool IsInbound { get; set; }

		string ContentString { get; set; }

		event EventHandler<string> OnSaved;
	}
}

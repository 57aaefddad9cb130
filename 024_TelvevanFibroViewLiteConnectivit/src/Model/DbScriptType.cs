using Telvevan.FSConnect.Localization;

namespace Telvevan.FibroViewLite.Connectivity.Model
{
	public enum DbScriptType
	{
		/// <summary>
		/// Description resources are looked up by name through nameof, so renaming a resource key
		/// breaks it at compile time.
		/// </summary>
		[LocalizedDescription(nameof(Resources.Connectivity_Field_SqlQuery), typeof(Resources))]SqlQuery,
		[LocalizedDescription(nameof(Resources.Connectivity_Field_StoredProcedure), typeof(Resources))]StoredProcedure,
		/// <summary>
		/// Plain SQL whose placeholders are bound from the stored procedure argument list rather
		/// than from the message data.
		/// </summary>
		Default
	}
}

using Telvevan.Core;

namespace Telvevan.FibroViewLite.Connectivity.Model
{
	//============================== Organ (Used By Task Wizard) enum ======================================
	public enum Organ
	{
		/// <summary>
		/// Liver is zero and so the default organ.
		/// </summary>
		Liver,
		Spleen
	}

}

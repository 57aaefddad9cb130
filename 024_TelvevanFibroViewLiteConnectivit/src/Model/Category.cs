using Telvevan.Core;

namespace Telvevan.FibroViewLite.Connectivity.Model
{
	//============================== Category (Used By Task Wizard) enum ======================================
	public enum Category
	{
		/// <summary>
		/// Values are powers of two, so they can be combined as bit flags; note Level3 and Level1
		/// are out of name order.
		/// </summary>
		Level0 = 1,
		Level3 = 2,
		Level2 = 4,
		Level1 = 8
	}

	
}

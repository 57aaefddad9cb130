/*
 * Field mapping kinds, with fixed underlying values 0, 1 and 2.
 */
namespace Telvevan.FibroViewLite.Connectivity
{
	public enum FieldMappingType
	{
		Null = 0,
		Constant = 1,
		Key = 2
	}
}

/*
 * Holds a display label paired with an arbitrary value object.
 */
namespace Telvevan.FibroViewLite.Desktop
{
    public class ItemModel
    {
        public string DisplayName { get; set; }
        public object Value { get; set; }
    }
}

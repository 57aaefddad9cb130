/*
 * A bindable list entry with an integer id, a display name and a selected flag. Each setter goes
 * through SetProperty, the same change path the view models use, so a bound check box follows the
 * item.
 */
namespace Telvevan.Core.Presentation
{
    /// <summary>
    /// A checkable list entry (check-box lists and multi-select filters).
    /// </summary>
    public class SelectItemBase : BindableBase
    {
        private int _id;
        private string _displayName;
        private bool _isSelected;

        public int ID
        {
            get => _id;
            set => SetProperty(ref _id, value);
        }

        public string DisplayName
        {
            get => _displayName;
            set => SetProperty(ref _displayName, value);
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }
}

/*
 * Three activation states: not yet activated, activated, or activation failed.
 */
namespace Telvevan.FibroViewLite.Desktop
{
    public enum ActivationViewStatus
    {
        NotActivated,
        Activated,
        FailToActivated
    }
}

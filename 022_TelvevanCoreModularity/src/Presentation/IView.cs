using System.Windows;

namespace Telvevan.Core.Presentation
{
    /// <summary>
    /// A screen that modules register by name (IModuleRegistrationContext.RegisterView). Every
    /// view is a WPF control and forwards these members to it; only the Loaded event's type is
    /// from WPF, so server code that never touches a view's members does not load WPF.
    /// </summary>
    public interface IView
    {
        bool IsLoaded { get; }

        object DataContext { get; set; }

        event RoutedEventHandler Loaded;
    }
}

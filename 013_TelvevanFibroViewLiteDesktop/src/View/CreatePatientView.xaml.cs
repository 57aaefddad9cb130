/*
 * Builds the view's XAML and hands the view to its view model through Init. Everything else the
 * view model needs comes through the IView members below.
 */
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using System.Windows;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// CreatePatientView界面视图
    /// </summary>
    public partial class CreatePatientView : IView
    {
        #region Constructors

        public CreatePatientView(CreatePatientViewModel vm)
        {
            this.InitializeComponent();

            // Init is called after InitializeComponent, so the view model gets a view whose XAML
            // elements are already built.
            vm.Init(this);
        }
        #endregion

        bool IView.IsLoaded => this.IsLoaded;
        event RoutedEventHandler IView.Loaded
        {
            add { this.Loaded += value; }
            remove { this.Loaded -= value; }
        }
        object IView.DataContext
        {
            get => this.DataContext;
            set => this.DataContext = value;
        }
    }
}

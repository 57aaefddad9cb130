/*
 * WPF control that serves as the module's IView. It forwards IsLoaded, DataContext and Loaded to
 * its own UserControl members and hands itself to its view model once built.
 */
using Telvevan.Core.Presentation;
using System.Windows;
using System.Windows.Controls;

namespace Telvevan.FibroViewLite.ClinicalResearch
{
    /// <summary>
    /// Interaction logic for ClinicalResearchView.xaml
    /// </summary>
    public partial class ClinicalResearchView : UserControl, IView
    {
        public ClinicalResearchView(ClinicalResearchViewModel vm)
        {
            InitializeComponent();
            // Init is called after InitializeComponent, so the elements declared in XAML already
            // exist when the view model receives the view.
            vm.Init(this);
        }


        bool IView.IsLoaded { get { return this.IsLoaded; } }

        object IView.DataContext
        {
            get
            {
                return this.DataContext;
            }

            set
            {
                this.DataContext = value;
            }
        }

        /// <summary>
        /// Handlers attached through IView are added to and removed from the control's own Loaded
        /// event.
        /// </summary>
        event RoutedEventHandler IView.Loaded
        {
            add
            {
                Loaded += value;
            }

            remove
            {
                Loaded -= value;
            }
        }
    }
}

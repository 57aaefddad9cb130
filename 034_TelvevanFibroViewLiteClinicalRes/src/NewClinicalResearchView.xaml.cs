/*
 * Code-behind for a WPF user control that builds its XAML, then passes itself to
 * NewClinicalResearchViewModel.Init. The explicit IView members forward IsLoaded, DataContext and
 * the Loaded event to the control's own.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvevan.FibroViewLite.ClinicalResearch
{
    /// <summary>
    /// Interaction logic for NewClinicalResearchView.xaml
    /// </summary>
    public partial class NewClinicalResearchView : UserControl, Core.Presentation.IView
    {
        public NewClinicalResearchView(NewClinicalResearchViewModel vm)
        {
            // InitializeComponent runs first so the XAML content exists before the view model
            // attaches.
            InitializeComponent();
            vm.Init(this);
        }
        #region IView Members

        bool Core.Presentation.IView.IsLoaded
        {
            get { return IsLoaded; }
        }

        object Core.Presentation.IView.DataContext
        {
            get
            {
                return DataContext;
            }
            set
            {
                DataContext = value;
            }
        }
        #endregion

        event RoutedEventHandler Core.Presentation.IView.Loaded
        {
            add
            {
                this.Loaded += value;
            }

            remove
            {
                this.Loaded -= value;
            }

        }
    }
}

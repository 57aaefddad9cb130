/*
 * Code-behind for a detail view whose Study dependency property holds a ClinicalStudyViewModel.
 * When the property changes, the old value is marked inactive. The new value becomes the grid's
 * data context, is initialised with this view, and is then marked active.
 */
using System.Windows;
using System.Windows.Controls;
using Telvevan.Core.Presentation;

namespace Telvevan.FibroViewLite.ClinicalResearch
{
    /// <summary>
    /// Interaction logic for ClinicalStudyDetailView.xaml
    /// </summary>
    public partial class ClinicalStudyDetailView : UserControl, IView
    {
        #region DependencyProperties
        public static readonly DependencyProperty StudyProperty = DependencyProperty.Register(nameof(Study), typeof(ClinicalStudyViewModel), typeof(ClinicalStudyDetailView), new PropertyMetadata(null, ClinicalStudyChanged));       
        #endregion

        public ClinicalStudyViewModel Study
        {
            get { return (ClinicalStudyViewModel)GetValue(StudyProperty); }
            set { SetValue(StudyProperty, value); }
        }

        public ClinicalStudyDetailView()
        {
            InitializeComponent();
        }


        private static void ClinicalStudyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Deactivation comes first, so the outgoing study is no longer active before the new
            // one is bound.
            var oldService = e.OldValue as IActiveAware;
            if (oldService != null)
                oldService.IsActive = false;
            var control = d as ClinicalStudyDetailView;
            if (control != null)
            {
                // Only the grid takes the study as its data context; the control's own data
                // context is left unchanged.
                control.grid.DataContext = e.NewValue;
                (e.NewValue as ViewModelBase)?.Init(control);                
            }
                
            // Activation comes last, after Init, so the study is already set up with this view
            // when it becomes active.
            var newService = e.NewValue as IActiveAware;
            if (newService != null)
                newService.IsActive = true;            
        }
    }
}

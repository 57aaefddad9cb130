/*
 * Exam trend user control built around an ExamTrendViewModel supplied by the caller: the
 * constructor loads the XAML, keeps the view model, then hands itself to the view model's Init as
 * a Core.Presentation.IView.
 */
using Telvevan.FibroViewLite.Client;
using System.Windows.Controls;
using System.Windows;
using Telvevan.FibroViewLite.Data;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// Interaction logic for ExamTrendView.xaml
    /// </summary>
    public partial class ExamTrendView : UserControl, Core.Presentation.IView
    {
        private readonly ViewModel.ExamTrendViewModel vm;
        /// <summary>
        /// ExamTrendView constructor.
        /// </summary>
        public ExamTrendView(ViewModel.ExamTrendViewModel vm)
        {
            InitializeComponent();
            // Init runs after InitializeComponent, so the XAML elements already exist when the
            // view model receives this view.
            this.vm = vm;
            vm.Init(this);
        }

        /// <summary>
        /// These forward to the inherited WPF IsLoaded, Loaded and DataContext, the only view state
        /// the interface exposes.
        /// </summary>
        bool Core.Presentation.IView.IsLoaded => IsLoaded;
        event RoutedEventHandler Core.Presentation.IView.Loaded {add {Loaded += value;} remove {Loaded -= value;}}
        object Core.Presentation.IView.DataContext { get => DataContext; set => DataContext = value; }
    }
}

/*
 * Code-behind for the exam data popup. It receives its view model through the constructor, builds
 * its XAML, and hands itself to the view model's Init. Its explicit IView members forward to the
 * control's own IsLoaded, DataContext and Loaded.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

using Telvevan.Core.Presentation;
using Telvevan.FSConnect.PPEManagement.ViewModel;

namespace Telvevan.FSConnect.PPEManagement.View
{
    /// <summary>
    /// Interaction logic for PPEExamDataView.xaml
    /// </summary>
    public partial class PPEExamDataView : UserControl, IView
    {
        private readonly PPEExamDataViewModel vm;

        public PPEExamDataView(PPEExamDataViewModel pPEExamDataViewModel)
        {
            // Runs before Init, so the view passed to the view model already has its XAML
            // elements.
            this.InitializeComponent();
            vm = pPEExamDataViewModel;
            vm.Init(this);
        }

        bool IView.IsLoaded => IsLoaded;

        object IView.DataContext { get => DataContext; set => DataContext = value; }

        event RoutedEventHandler IView.Loaded { add => Loaded += value; remove => Loaded -= value; }
    }
}

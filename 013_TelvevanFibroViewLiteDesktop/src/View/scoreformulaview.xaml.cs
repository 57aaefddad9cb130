/*
 * Creates the ScoreFormulaView elements first, then stores the injected ScoreFormulaViewModel and
 * lets it attach through Init. The explicit IView members pass IsLoaded, DataContext and Loaded
 * straight through to the WPF element, so the view model can drive the view through IView alone.
 */
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using System.Windows;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// Interaction logic for ScoreFormulaView
    /// </summary>
    public partial class ScoreFormulaView : IView
    {
        readonly ScoreFormulaViewModel vm;
        public ScoreFormulaView(ScoreFormulaViewModel vm)
        {
            InitializeComponent();
            this.vm = vm;
            vm.Init(this);
        }

        bool IView.IsLoaded => this.IsLoaded;

        object IView.DataContext { get => DataContext; set => DataContext = value; }

        event RoutedEventHandler IView.Loaded { add => Loaded += value; remove => Loaded -= value; }
    }
}

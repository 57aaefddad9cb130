// Stand-in for OxyPlot.Wpf (not served by any registry): maps the OxyPlot WPF XAML schema to the namespace.
using System.Windows.Markup;

[assembly: XmlnsPrefix("http://oxyplot.org/wpf", "oxy")]
[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

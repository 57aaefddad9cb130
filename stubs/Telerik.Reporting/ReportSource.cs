// Stand-in for Telerik.Reporting (not served by any registry): report sources and their parameters.
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Telerik.Reporting
{
    /// <summary>A report to process, with the parameter values handed to it.</summary>
    public abstract class ReportSource
    {
        public ParameterCollection Parameters { get; } = new ParameterCollection();
    }

    /// <summary>A report definition read from a file or URI (.trdp/.trdx).</summary>
    public class UriReportSource : ReportSource
    {
        public string Uri { get; set; }

        public override string ToString() => Uri;
    }

    /// <summary>A report instance built in code; its DataSource (when it has one) is the report's data.</summary>
    public class InstanceReportSource : ReportSource
    {
        public object ReportDocument { get; set; }

        public override string ToString() => ReportDocument?.GetType().Name;
    }

    /// <summary>A named parameter value.</summary>
    public class Parameter
    {
        public Parameter()
        {
        }

        public Parameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }

        public object Value { get; set; }
    }

    public class ParameterCollection : Collection<Parameter>
    {
        public void Add(string name, object value) => Add(new Parameter(name, value));

        public bool Contains(string name) => this.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public Parameter this[string name] => this.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}

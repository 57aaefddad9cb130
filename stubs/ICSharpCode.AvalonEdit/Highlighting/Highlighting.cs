// Stand-in for AvalonEdit (not served by any registry): highlighting definitions. HighlightingLoader reads an
// XSHD document's name and file extensions and makes a named definition from it; HighlightingManager.Instance
// holds the built-in names (C#, JavaScript, XML, HTML, SQL) and the definitions registered with it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public interface IHighlightingDefinition
    {
        string Name { get; }
    }

    public interface IHighlightingDefinitionReferenceResolver
    {
        IHighlightingDefinition GetDefinition(string name);
    }

    internal class HighlightingDefinition : IHighlightingDefinition
    {
        public HighlightingDefinition(string name, IEnumerable<string> extensions)
        {
            Name = name;
            Extensions = extensions?.ToList() ?? new List<string>();
        }

        public string Name { get; }

        public IList<string> Extensions { get; }

        public override string ToString() => Name;
    }

    public class HighlightingManager : IHighlightingDefinitionReferenceResolver
    {
        private readonly List<IHighlightingDefinition> _definitions = new List<IHighlightingDefinition>();

        public static HighlightingManager Instance { get; } = new HighlightingManager();

        /// <summary>
        /// Only five built-in definitions here, and none has colours or rules; AvalonEdit ships
        /// more, such as CSS, Java, Python and VB.
        /// </summary>
        private HighlightingManager()
        {
            _definitions.Add(new HighlightingDefinition("C#", new[] { ".cs" }));
            _definitions.Add(new HighlightingDefinition("JavaScript", new[] { ".js" }));
            _definitions.Add(new HighlightingDefinition("XML", new[] { ".xml", ".xaml", ".xshd" }));
            _definitions.Add(new HighlightingDefinition("HTML", new[] { ".htm", ".html" }));
            _definitions.Add(new HighlightingDefinition("TSQL", new[] { ".sql" }));
        }

        public ReadOnlyCollection<IHighlightingDefinition> HighlightingDefinitions => _definitions.AsReadOnly();

        public IHighlightingDefinition GetDefinition(string name)
        {
            return _definitions.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The extensions argument is ignored here, whereas AvalonEdit also maps each extension to
        /// the definition.
        /// </summary>
        public void RegisterHighlighting(string name, string[] extensions, IHighlightingDefinition highlighting)
        {
            _definitions.RemoveAll(d => d.Name == name);
            _definitions.Add(highlighting);
        }
    }

    public static class HighlightingLoader
    {
        /// <summary>
        /// Only the name and extensions attributes are read and the rest of the element is skipped,
        /// whereas AvalonEdit's loader also reads colours, rule sets and spans.
        /// </summary>
        public static XshdSyntaxDefinition LoadXshd(XmlReader reader)
        {
            reader.MoveToContent();
            if (reader.LocalName != "SyntaxDefinition")
                throw new XmlException("Expected a SyntaxDefinition element, found " + reader.LocalName + ".");
            var definition = new XshdSyntaxDefinition { Name = reader.GetAttribute("name") };
            var extensions = reader.GetAttribute("extensions");
            if (!string.IsNullOrEmpty(extensions))
                foreach (var e in extensions.Split(';'))
                    definition.Extensions.Add(e.Trim());
            reader.Skip();
            return definition;
        }

        /// <summary>
        /// The resolver is ignored and the result has no rules, whereas AvalonEdit resolves
        /// imported definitions through it.
        /// </summary>
        public static IHighlightingDefinition Load(XshdSyntaxDefinition syntaxDefinition, IHighlightingDefinitionReferenceResolver resolver)
        {
            if (syntaxDefinition == null)
                throw new ArgumentNullException(nameof(syntaxDefinition));
            return new HighlightingDefinition(syntaxDefinition.Name, syntaxDefinition.Extensions);
        }
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    public class XshdSyntaxDefinition
    {
        public string Name { get; set; }

        public IList<string> Extensions { get; } = new List<string>();
    }
}

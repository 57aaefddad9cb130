/*
 * Popup view model that lists the export templates the export service supports for ClinicalStudy
 * and returns the chosen one. The constructor resolves IExportService, creates the commands and
 * fills Templates, preselecting the first entry. Export hands SelectedTemplate back through
 * Close(true, …), while Cancel closes with false.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using System.Collections.ObjectModel;
using System.Linq;

namespace Telvevan.FibroViewLite.ClinicalResearch
{
    public class ExportOptionsViewModel : PopupViewModel
    {
        private IExportService _exportService;

        private ObservableCollection<ExportOptions> _templates;
        public RelayCommand Export { get; private set; }

        public RelayCommand Cancel { get; private set; }

        public ObservableCollection<ExportOptions> Templates
        {
            get
            {
                return _templates;
            }
            set
            {
                _templates = value;
                RaisePropertyChanged(() => Templates);
            }
        }

        public ExportOptionsViewModel(IServiceContainer container) : base(container)
        {
            _exportService = container.Resolve<IExportService>();

            // The commands are created before LoadTemplate because setting SelectedTemplate calls
            // Export.RaiseCanExecuteChanged, which would throw on a null Export.
            Export = new RelayCommand(OnExport, OnCanExport);
            Cancel = new RelayCommand(OnCancel);

            LoadTemplate();
        }

        private void LoadTemplate()
        {
            var models = _exportService.GetSupported(typeof(ClinicalStudy));

            Templates = new ObservableCollection<ExportOptions>();
            foreach (var model in models)
            {
                // Each supported model is copied into a new ExportOptions, with its Name stored as
                // Renderer.
                Templates.Add(new ExportOptions()
                {
                    DisplayName = model.DisplayName,
                    Renderer = model.Name,
                    Format = model.Format,
                    Template = model.Template
                });
            }

            // With no supported models the selection stays null and Export stays disabled.
            if(Templates.Count > 0)
            {
                SelectedTemplate = Templates.First();
            }
        }

        ExportOptions _selectedTemplate;
        public ExportOptions SelectedTemplate
        {
            get
            {
                return _selectedTemplate;
            }
            set
            {
                _selectedTemplate = value;
                RaisePropertyChanged(() => SelectedTemplate);
                Export.RaiseCanExecuteChanged();
            }
        }

        private bool OnCanExport()
        {
            return SelectedTemplate != null;
        }

        private void OnExport()
        {
            // A true result plus the selected options is what the caller receives for an export.
            Close(true, SelectedTemplate);
        }

        private void OnCancel()
        {
            Close(false);
        }
    }
}

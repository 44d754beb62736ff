using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace SOLRONIX
{
    /// <summary>
    /// Exportstatus eines Spools bzw. Subspools.
    /// </summary>
    public enum ExportStatus
    {
        NotExported,
        Exporting,
        Error,
        Success
    }

    /// <summary>
    /// Ein Wert des Spools (Zeile im Grid des SpoolEditors).
    /// </summary>
    public class ParameterItem : INotifyPropertyChanged
    {
        private string _value = "";

        public string Parameter { get; set; } = "";

        public string Value
        {
            get => _value;
            set
            {
                _value = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            }
        }

        public bool IsEditable { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Teil eines Spools zwischen Split-Points.
    /// </summary>
    public class SubSpoolElement : INotifyPropertyChanged
    {
        private ExportStatus _exportStatus = ExportStatus.NotExported;

        public string Name { get; set; } = "";
        public ElementSet Elements { get; } = new ElementSet();
        public double MaxError { get; set; }

        public ExportStatus ExportStatus
        {
            get => _exportStatus;
            set
            {
                _exportStatus = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExportStatus)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Ein Rohrsystem als Spool mit seinen Elementen, Split-Points, Subspools und Werten.
    /// </summary>
    public class SpoolElement : INotifyPropertyChanged
    {
        private ExportStatus _exportStatus = ExportStatus.NotExported;

        public SpoolElement(PipingSystem system)
        {
            PipingSystem = system;
            Name = system.Name;
            Elements = system.PipingNetwork;

            foreach (Element el in Elements)
            {
                if (el is FamilyInstance fi && fi.Symbol.Name == "SPLIT-POINT")
                    SplitPoints.Insert(el);
            }

            SubSpools = SpoolEditorUtils.GetSubspools(system.Document, Elements, Name);
            Parameters = SpoolEditorUtils.LoadSpoolValues(system) ?? new List<ParameterItem>();
        }

        public string Name { get; }
        public PipingSystem PipingSystem { get; }
        public ElementSet Elements { get; }
        public ElementSet SplitPoints { get; } = new ElementSet();
        public List<SubSpoolElement> SubSpools { get; }
        public List<ParameterItem> Parameters { get; }

        public ExportStatus ExportStatus
        {
            get => _exportStatus;
            set
            {
                _exportStatus = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExportStatus)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// ViewModel des SpoolEditors: alle Spools des Dokuments und der gewählte Eintrag.
    /// </summary>
    public class SpoolViewModel : INotifyPropertyChanged
    {
        private object? _selectedSpoolElement;
        private readonly SpoolEditorRevitHandler _handler;
        private readonly ExternalEvent _externalEvent;

        public SpoolViewModel(UIApplication uiapp, SpoolEditorRevitHandler handler, ExternalEvent externalEvent, object window)
        {
            // Der Handler braucht das ViewModel für Pick und Split-Points
            handler.SpoolViewModel = this;
            _handler = handler;
            _externalEvent = externalEvent;
            ReloadVM(uiapp);
        }

        public ObservableCollection<SpoolElement> SpoolElements { get; } = new ObservableCollection<SpoolElement>();

        public object? SelectedSpoolElement
        {
            get => _selectedSpoolElement;
            set
            {
                _selectedSpoolElement = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedSpoolElement)));

                // Gewählten Spool bzw. Subspool in der Arbeitsansicht hervorheben
                ElementSet? elements = value is SpoolElement spool ? spool.Elements : (value as SubSpoolElement)?.Elements;
                if (elements == null) return;
                _handler.SetCommandElementList(elements.Cast<Element>().ToList());
                _handler.SetCommand(SpoolEditorRevitHandler.Command.SetSelection);
                _externalEvent.Raise();
            }
        }

        public void ReloadVM(UIApplication uiapp)
        {
            SpoolElements.Clear();
            foreach (var spool in SpoolEditorUtils.GetAllSpools(uiapp) ?? new List<SpoolElement>())
                SpoolElements.Add(spool);

            SelectedSpoolElement = null;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}

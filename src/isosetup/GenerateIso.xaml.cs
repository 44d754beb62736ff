using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.UI;

namespace SOLRONIX
{
    public partial class GenerateIso : Window
    {
        private static readonly object _lock = new object();
        private static GenerateIso? _instance;

        private static readonly GenerateIsoRevitHandler _handler = new GenerateIsoRevitHandler();
        private static ExternalEvent? _event;

        private readonly ExportViewModel _vm;

        public static void ShowWindow(UIApplication uiapp)
        {
            lock (_lock)
            {
                if (_instance == null)
                {
                    _instance = new GenerateIso(uiapp);
                    _instance.Closed += (sender, e) => _instance = null;
                    _instance.Show(); // nicht-modal, damit Revit nutzbar bleibt
                }
                else
                {
                    _instance.Activate(); // falls schon offen
                }
            }
        }

        public static void CloseWindow()
        {
            lock (_lock)
            {
                if (_instance != null)
                {
                    try
                    {
                        _instance.Dispatcher.Invoke(() => { _instance.Close(); });
                    }
                    catch (Exception ex)
                    {
                        Logger.Write(ex, LogLevel.Error);
                    }
                }
            }
        }

        private GenerateIso(UIApplication uiapp)
        {
            try
            {
                this.Icon = Buttons.LoadEmbeddedImage("SOLRONIX_icon.ico");
            }
            catch
            {
            }

            InitializeComponent();
            SetRevitAsOwner(uiapp);

            _event ??= ExternalEvent.Create(_handler);
            _vm = new ExportViewModel(uiapp);
            this.DataContext = _vm;
        }

        private void SetRevitAsOwner(UIApplication uiapp)
        {
            try
            {
                IntPtr revitWindowHandle = uiapp.MainWindowHandle;
                if (revitWindowHandle != IntPtr.Zero)
                {
                    var helper = new WindowInteropHelper(this);
                    helper.Owner = revitWindowHandle;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        private void CreateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _handler.SetSpools(SpoolList.SelectedItems.Cast<object>().ToList(), _vm);
                _event?.Raise();
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    /// <summary>
    /// ViewModel des Fensters GenerateIso: Einstellungen der Isometrie und alle Spools mit ihren Subspools.
    /// </summary>
    public class ExportViewModel
    {
        public ExportViewModel(UIApplication uiapp)
        {
            foreach (var spool in SpoolEditorUtils.GetAllSpools(uiapp) ?? new List<SpoolElement>())
            {
                Spools.Add(spool);
                foreach (var subSpool in spool.SubSpools)
                    Spools.Add(subSpool);
            }
        }

        // Version, Vorlage und Schriftfeldwerte
        public IsoSettings Iso => ConfigManager.Iso;

        // Spools und Subspools (SpoolElement / SubSpoolElement)
        public ObservableCollection<object> Spools { get; } = new ObservableCollection<object>();
    }

    /// <summary>
    /// Erzeugt die Isometrien im Revit-Kontext (BuildPCF öffnet Transaktionen).
    /// </summary>
    public class GenerateIsoRevitHandler : IExternalEventHandler
    {
        private List<object> _spools = new List<object>();
        private ExportViewModel? _vm;

        public void SetSpools(List<object> spools, ExportViewModel vm)
        {
            _spools = spools;
            _vm = vm;
        }

        public void Execute(UIApplication app)
        {
            foreach (var spool in _spools)
            {
                try
                {
                    bool success = new P3DExporter().StartP3D(spool, _vm);
                    Logger.Write($"Isometrie für '{(spool as SpoolElement)?.Name ?? (spool as SubSpoolElement)?.Name}': {(success ? "erzeugt" : "fehlgeschlagen")}", success ? LogLevel.Info : LogLevel.Warning);
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);
                }
            }
        }

        public string GetName() => "GenerateIso Event Handler";
    }
}

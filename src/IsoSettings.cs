/*
 * Holds the settings for producing isometric drawings and PCF files with an installed PnPIso
 * executable, saved as IsoSettings.json and bound to a UI through PropertyChanged. Setters raise
 * the event only when the value actually changes. Setting ProjectFolder rescans its Isometric
 * subfolder into Templates and picks a template. Setting ProjectTemplate then reloads
 * TitleBlockItems from that template's IsoConfig.xml, so changes flow from folder to template to
 * title block. The constructor narrows Versions to years whose executable file exists, and ExePath
 * and RegRoot are derived from SelectedVersion. Members marked JsonIgnore are built at run time
 * and are not serialized.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SOLRONIX
{
    public class IsoSettings : Config, INotifyPropertyChanged
    {
        private string _isoOutputFolder;
        private string _pcfOutputFolder;
        private string _selectedVersion;
        private string _projectFolder;
        private bool _internalCoordinateSystem;
        private bool _sharedCoordinateSystem;
        private const string DefaultWeldSkey = "WW";
        private const double DefaultTolerance = 2.0;
        /// <summary>
        /// Created once and only cleared and refilled, never replaced, so bindings to this
        /// collection instance keep receiving CollectionChanged events.
        /// </summary>
        private ObservableCollection<TitleBlockItem> _titleBlockItems = new ObservableCollection<TitleBlockItem>();

        private string _projectTemplate;
        private string _weldSkey = DefaultWeldSkey;
        private double _tolerance = DefaultTolerance;
        public string IsoOutputFolder
        {
            get
            {
                // A blank value reads as Desktop\Iso, so the folder is never empty even before the
                // user picks one.
                return string.IsNullOrWhiteSpace(_isoOutputFolder) ?
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Iso") :
                    _isoOutputFolder;
            }
            set
            {
                if (_isoOutputFolder != value)
                {
                    _isoOutputFolder = value;
                    // Each change resets the PCF folder to a pcf subfolder of the effective ISO
                    // folder. Example: setting D:\Out makes PcfOutputFolder D:\Out\pcf, and
                    // setting a blank value makes it Desktop\Iso\pcf. A custom PCF folder must
                    // therefore be set after the ISO folder.
                    PcfOutputFolder = Path.Combine(IsoOutputFolder, "pcf"); // leer: Standardordner
                    OnPropertyChanged(nameof(IsoOutputFolder));
                }
            }
        }

        public string PcfOutputFolder
        {
            get
            {
                // Same blank fallback as IsoOutputFolder, placed inside its default location.
                return string.IsNullOrWhiteSpace(_pcfOutputFolder) ?
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Iso", "pcf") :
                    _pcfOutputFolder;
            }
            set
            {
                if (_pcfOutputFolder != value)
                {
                    _pcfOutputFolder = value;
                    OnPropertyChanged(nameof(PcfOutputFolder));
                }
            }
        }

        public string SelectedVersion
        {
            get => _selectedVersion;
            set
            {
                if (_selectedVersion != value)
                {
                    _selectedVersion = value;
                    OnPropertyChanged(nameof(SelectedVersion));
                }
            }
        }
        public string ProjectFolder
        {
            get => _projectFolder;
            set
            {
                if (_projectFolder != value)
                {
                    _projectFolder = value;
                    OnPropertyChanged(nameof(ProjectFolder));

                    // Runs after the notification and may in turn change ProjectTemplate, which
                    // reloads the title block items.
                    LoadTemplatesFromProjectFolder();
                }
            }
        }

        public string ProjectTemplate
        {
            get => _projectTemplate;
            set
            {
                if (_projectTemplate != value)
                {
                    _projectTemplate = value;
                    OnPropertyChanged(nameof(ProjectTemplate));

                    // Reloads the title block attributes for the new template, including when the
                    // template becomes null, which empties the list.
                    LoadTitleBlockValuesFromTemplate();
                }
            }
        }

        public bool InternalCoordinateSystem
        {
            get => _internalCoordinateSystem;
            set
            {
                if (_internalCoordinateSystem != value)
                {
                    _internalCoordinateSystem = value;
                    OnPropertyChanged(nameof(InternalCoordinateSystem));
                }
            }
        }

        public bool SharedCoordinateSystem
        {
            get => _sharedCoordinateSystem;
            set
            {
                if (_sharedCoordinateSystem != value)
                {
                    _sharedCoordinateSystem = value;
                    OnPropertyChanged(nameof(SharedCoordinateSystem));
                }
            }
        }

        public string WeldSkey
        {
            // Blank input is stored as the default, and the getter applies the same fallback, so
            // the property never returns a blank value.
            get => string.IsNullOrWhiteSpace(_weldSkey) ? DefaultWeldSkey : _weldSkey;
            set
            {
                var newVal = string.IsNullOrWhiteSpace(value) ? DefaultWeldSkey : value;
                if (_weldSkey != newVal)
                {
                    _weldSkey = newVal;
                    OnPropertyChanged(nameof(WeldSkey));
                }
            }
        }

        public double Tolerance
        {
            get => _tolerance;
            set
            {
                // Exact double comparison: any different value, however small the difference,
                // raises PropertyChanged.
                if (_tolerance != value)
                {
                    _tolerance = value;
                    OnPropertyChanged(nameof(Tolerance));
                }
            }
        }
        [JsonIgnore]
        public ObservableCollection<TitleBlockItem> TitleBlockItems
        {
            get => _titleBlockItems;
        }
        [JsonIgnore]
        public List<string> Versions { get; private set; }
        [JsonIgnore]
        public List<string> Templates { get; private set; } = new List<string>();

        [JsonIgnore]
        public string ExePath
        {
            get
            {
                // Maps the selected year to a fixed install path; any other value, including the
                // placeholder text set when nothing is installed, yields an empty string.
                return SelectedVersion switch
                {
                    "2022" => @"C:\Program Files\Autodesk\AutoCAD 2022\PLNT3D\PnPIso.exe",
                    "2023" => @"C:\Program Files\Autodesk\AutoCAD 2023\PLNT3D\PnPIso.exe",
                    "2024" => @"C:\Program Files\Autodesk\AutoCAD 2024\PLNT3D\PnPIso.exe",
                    "2025" => @"C:\Program Files\Autodesk\AutoCAD 2025\PLNT3D\PnPIso.exe",
                    "2026" => @"C:\Program Files\Autodesk\AutoCAD 2026\PLNT3D\PnPIso.exe",
                    "2027" => @"C:\Program Files\Autodesk\AutoCAD 2027\PLNT3D\PnPIso.exe",
                    "2028" => @"C:\Program Files\Autodesk\AutoCAD 2028\PLNT3D\PnPIso.exe",
                    _ => "",
                };
            }

        }
        [JsonIgnore]
        public string RegRoot
        {
            get
            {
                // Returns a regroot string for the selected year; years without an entry, such as
                // 2028, and unknown values give an empty string.
                return SelectedVersion switch
                {
                    "2022" => "/regroot:SOFTWARE\\Autodesk\\AutoCAD\\R24.1\\ACAD-5117:407",
                    "2023" => "/regroot:SOFTWARE\\Autodesk\\AutoCAD\\R24.2\\ACAD-6117:407",
                    "2024" => "/regroot:SOFTWARE\\Autodesk\\AutoCAD\\R24.3\\ACAD-7117:407",
                    "2025" => "/regroot:SOFTWARE\\Autodesk\\AutoCAD\\R25.0\\ACAD-8117:407",
                    "2026" => "/regroot:SOFTWARE\\Autodesk\\AutoCAD\\R25.1\\ACAD-9117:407",
                    "2027" => "/regroot:SOFTWARE\\Autodesk\\AutoCAD\\R26.0\\ACAD-A117:409",
                    _ => "",
                };
            }
        }
        public IsoSettings()
        {
            // InternalCoordinateSystem starts true while SharedCoordinateSystem stays false;
            // FilterInstalledVersions then fills Versions and SelectedVersion.
            InternalCoordinateSystem = true;
            FilterInstalledVersions();
        }
        private void LoadTitleBlockValuesFromTemplate()
        {
            // Cleared first so every exit, including the early returns and the catch, leaves no
            // items from a previous template; the early returns skip the final notification, but
            // Clear raises CollectionChanged itself.
            _titleBlockItems.Clear();
            try
            {
                if (string.IsNullOrWhiteSpace(ProjectFolder) || string.IsNullOrWhiteSpace(ProjectTemplate))
                {
                    Logger.Write("ProjectFolder oder ProjectTemplate ist leer. Titelblockwerte werden nicht geladen.", LogLevel.Warning);
                    return;
                }

                // Example: folder P and template T read P\Isometric\T\IsoConfig.xml.
                string configPath = Path.Combine(ProjectFolder, "Isometric", ProjectTemplate, "IsoConfig.xml");
                if (!File.Exists(configPath))
                {
                    Logger.Write("IsoConfig.xml nicht gefunden: " + configPath, LogLevel.Warning);
                    return;
                }

                XDocument doc = XDocument.Load(configPath);

                // Collects Attribute elements nested under Attributes under TitleBlock at any
                // depth; each counts only with both a Key and a Tag attribute.
                var attributes = doc.Descendants("TitleBlock")
                                    .Descendants("Attributes")
                                    .Descendants("Attribute");

                foreach (var attr in attributes)
                {
                    string key = attr.Attribute("Key")?.Value;
                    string value = attr.Attribute("Tag")?.Value;

                    if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value))
                    {
                        // Index and Count keys are skipped and never offered as editable items.
                        if (key == "Index" || key == "Count")
                            continue;

                        // Value starts empty; only Value raises change events on the item.
                        _titleBlockItems.Add(new TitleBlockItem
                        {
                            Tag = value,
                            Key = key,
                            Value = string.Empty
                        });
                    }
                }

                Logger.Write("TitleBlock-Attribute geladen: " + string.Join(", ", _titleBlockItems.Select(i => i.Tag)));
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                _titleBlockItems.Clear();
            }

            OnPropertyChanged(nameof(TitleBlockItems));
        }

        private void LoadTemplatesFromProjectFolder()
        {
            try
            {
                // Cleared before the checks so an invalid folder leaves no stale entries; the
                // success path replaces the list with a new instance.
                Templates.Clear();
                if (string.IsNullOrWhiteSpace(ProjectFolder) || !Directory.Exists(ProjectFolder))
                {
                    Logger.Write("Projektordner nicht gesetzt oder nicht gefunden.", LogLevel.Warning);
                    // Clearing ProjectTemplate also empties TitleBlockItems through its setter.
                    ProjectTemplate = null;
                    return;
                }

                string isometricPath = Path.Combine(ProjectFolder, "Isometric");
                if (!Directory.Exists(isometricPath))
                {
                    Logger.Write("Isometric-Ordner nicht gefunden: " + isometricPath, LogLevel.Warning);
                    ProjectTemplate = null;
                    return;
                }

                // Every immediate subfolder is a template except the one named Live Preview.
                Templates = Directory
                    .GetDirectories(isometricPath)
                    .Select(Path.GetFileName)
                    .Where(name => name != null && name != "Live Preview")
                    .ToList();

                Logger.Write("Templates geladen: " + string.Join(", ", Templates));

                if (!Templates.Any())
                {
                    Logger.Write("Keine gültigen Templates gefunden.", LogLevel.Warning);
                    ProjectTemplate = null;
                }
                else
                {
                    // A template that still exists in the new folder is kept; otherwise the first
                    // listed folder is chosen, and directory listing order is not guaranteed to be
                    // alphabetical.
                    if (!Templates.Contains(ProjectTemplate))
                    {
                        ProjectTemplate = Templates.First();
                        Logger.Write("ProjectTemplate gesetzt auf: " + ProjectTemplate);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                ProjectTemplate = null;
            }

            // Templates has no notifying setter, so the change is announced here; the early
            // returns above skip both notifications.
            OnPropertyChanged(nameof(Templates));
            OnPropertyChanged(nameof(ProjectTemplate));
        }

        private void FilterInstalledVersions()
        {
            // Each candidate year is probed by briefly setting SelectedVersion so ExePath can be
            // read, then restoring it, which raises PropertyChanged twice per probe; ToList runs
            // the probes immediately.
            var allVersions = new List<string> { "2022", "2023","2024","2025","2026","2027","2028" };
            Versions = allVersions.Where(version =>
            {
                var current = SelectedVersion;
                SelectedVersion = version;
                var exists = File.Exists(ExePath);
                SelectedVersion = current; // zurücksetzen
                return exists;
            }).ToList();

            if (!Versions.Any())
            {
                Logger.Write("Keine unterstützte AutoCAD Plant 3D-Version gefunden!", LogLevel.Warning);
                // With nothing installed, the list holds a single message entry so a bound list is
                // not empty; that entry then becomes SelectedVersion, and ExePath returns an empty
                // string for it.
                Versions = new List<string> { "keine Plant3D Installation gefunden!" };
                
            }
            // SelectedVersion is null during construction, so the first installed year gets
            // selected.
            if (!Versions.Contains(SelectedVersion))
            {
                SelectedVersion = Versions.FirstOrDefault() ?? "keine Plant3D Installation gefunden!";
            }
        }
        public override string GetSettingsFilePath()
        {
            return Path.Combine(ConfigManager.RootPath, "IsoSettings.json");
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/*
 * Backs an element editor in Revit. Choosing a component type resets the SKey, end type and
 * supplementary attributes, loads the attributes listed for that type, and for EQUIPMENT or PIPE
 * types switches the editor's selection level. Choosing an SKey sets whether an end type is needed
 * and picks a connection element from the key's suffix. Most setters rebuild requiredParameters,
 * the four rows shown in the grid, and ParameterEntry rows forward edits of end type, description
 * and connection reference back into the view model. ElementSelector finds the root element,
 * collects the instances sharing its family or type, and sets the document selection for a level,
 * while SelectionFilter limits which elements can be picked.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using static System.Net.Mime.MediaTypeNames;
using SOLRONIX.ElementEditorFolder;
using SKey = SOLRONIX.ElementEditorFolder.ConfigurationManager.SKey;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using static SOLRONIX.ElementEditorFolder.SpriteSheetManager;
using static SOLRONIX.ElementEditorFolder.ConfigurationManager;
using System.Windows.Media;
using System.Drawing;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using Autodesk.Revit.DB.Plumbing;
// Alias, um Ambiguität mit Autodesk.Revit.DB.ViewSheet aufzulösen:
using System.Text.Json.Serialization.Metadata;
using ComboBox = System.Windows.Controls.ComboBox;
namespace SOLRONIX.ElementEditorFolder
{
    public class ElementEditorViewModel : INotifyPropertyChanged
    {
        private PlaceholderEndType[] placeholderEndTypes = PlaceholderEndTypes;
        /// <summary>
        /// The same collection instance is cleared and refilled by BuildParameters, so a grid bound
        /// to it sees the new rows without rebinding.
        /// </summary>
        public ObservableCollection<ParameterEntry> requiredParameters { get; set; } = new ObservableCollection<ParameterEntry>();
        public ElementEditor ElementEditor { get; }
        public ComponentType[] AvailableComponentTypes { get; } = ConfigurationManager.ComponentTypes;
        private bool _isPipe = false;
        private bool _familyEnabled = true;
        private bool _typeEnabled = true;
        private bool _isEquipment = false;
        private bool _canExecute = false;
        private bool _canChooseSKey = false;
        private bool _autoFillExists = false;
        private ConfigurationManager.ComponentType _componentType;
        private string _componentTypeString;
        private ConfigurationManager.SKey _sKey;
        private string _sKeystring = "";
        private bool _needsEndType = false;
        private ConfigurationManager.PlaceholderEndType _placeholderEndType;
        private string _longDescription;
        private string _connectionReference;
        /// <summary>
        /// Set once in the constructor; used as the source element for attribute validators and for
        /// resolving placeholders in the description row.
        /// </summary>
        private Autodesk.Revit.DB.Element RootElement { get; set; }
        private Verbindungselement _verbindungselement;
        public event PropertyChangedEventHandler PropertyChanged;
        public ConfigurationManager.SupplementaryAttribute[] supplementaryAttributes { get; set; }


        /// <summary>
        /// Points each validator of the type's supplementary attributes and of the connection
        /// element's attributes at RootElement. It runs whenever either attribute set is replaced,
        /// so a new set is tied to the current element.
        /// </summary>
        private void UpdateValidatorSourceElements()
        {
            // Weiterhin für SupplementaryAttributes
            if (supplementaryAttributes != null)
            {
                foreach (ConfigurationManager.SupplementaryAttribute sA in supplementaryAttributes)
                {
                    sA.Validator.SourceElement = RootElement;
                }
            }

            // Zusätzlich auch für Verbindungselement
            if (Verbindungselement?.SupplementaryAttributes != null)
            {
                foreach (ConfigurationManager.SupplementaryAttribute sA in Verbindungselement.SupplementaryAttributes)
                {
                    sA.Validator.SourceElement = RootElement;
                }
            }
        }
        public bool IsPipe
        {
            get => _isPipe;
            set
            {
                if (_isPipe == value) return;
                _isPipe = value;
                // Family selection stays disabled for as long as IsPipe is true.
                FamilyEnabled = !IsPipe;
                OnPropertyChanged(nameof(IsPipe));
            }
        }
        public bool FamilyEnabled
        {
            get => _familyEnabled;
            set
            {
                if (_familyEnabled == value) return;
                _familyEnabled = value;
                OnPropertyChanged(nameof(FamilyEnabled));
            }
        }

        public bool TypeEnabled
        {
            get => _typeEnabled;
            set
            {
                if (_typeEnabled == value) return;
                _typeEnabled = value;
                OnPropertyChanged(nameof(TypeEnabled));
            }
        }
        public bool IsEquipment
        {
            get => _isEquipment;
            set
            {
                if (_isEquipment == value) return;
                _isEquipment = value;
                OnPropertyChanged(nameof(IsEquipment));
                // Rebuilds the rows because the fourth row switches between long description and
                // connection reference.
                BuildParameters();
            }
        }

        public bool CanExecute
        {
            get => _canExecute;
            set
            {
                if (_canExecute == value) return;
                _canExecute = value;
                OnPropertyChanged(nameof(CanExecute));
            }
        }
        public bool CanChooseSKey
        {
            get => _canChooseSKey;
            set
            {
                if (_canChooseSKey == value) return;
                _canChooseSKey = value;
                OnPropertyChanged(nameof(CanChooseSKey));
            }
        }
        public bool AutoFillExists
        {
            get => _autoFillExists;
            set
            {
                if (_autoFillExists == value) return;
                _autoFillExists = value;
                OnPropertyChanged(nameof(AutoFillExists));
            }
        }
        public ConfigurationManager.ComponentType ComponentType
        {
            get => _componentType;
            set
            {
                // Reference equality: assigning the same instance does nothing, while a different
                // instance with an equal name still resets everything below.
                if (ReferenceEquals(_componentType, value)) return;
                _componentType = value;
                OnPropertyChanged(nameof(ComponentType));
                // Clearing SKey also clears the end type, NeedsEndType and SKeystring through the
                // SKey setter.
                SKey = null;
                // Unsubscribes the previous type's validators before the array is dropped, so
                // their input changes no longer re-run UpdateCanExecute.
                if (supplementaryAttributes != null) foreach (ConfigurationManager.SupplementaryAttribute p in supplementaryAttributes) p.Validator.PropertyChanged -=
                        Validator_PropertyChanged;
                supplementaryAttributes = null;
                IsEquipment = false;
                TypeEnabled = true;
                FamilyEnabled = !IsPipe;
                // supplementaryAttributes is null at this point, so this only records whether a
                // type is set.
                ValidateAll();
                // A null type ends here in the reset state, with no attributes, CanExecute false
                // and CanChooseSKey false.
                if (ComponentType == null) return;
                // Keeps only the first space-separated word of the name; a name without spaces is
                // used as it is. The EQUIPMENT and PIPE checks below compare this word.
                ComponentTypeString = ComponentType.Name.Split(' ')[0];
                // Keeps the globally configured attributes whose Name appears in the type's list,
                // in the global order.
                supplementaryAttributes =
                    SupplementaryAttributes.Where(p => ComponentType.SupplementaryAttributes.Contains(p.Name)).ToArray();
                // Wichtig: jetzt erst die SourceElements updaten, wenn supplementaryAttributes verfügbar ist!
                UpdateValidatorSourceElements();
                OnPropertyChanged(nameof(supplementaryAttributes));
                // A type with exactly one possible SKey gets it preselected, which in turn sets
                // NeedsEndType and SKeystring.
                if (_componentType.PossibleSKeys.Count == 1) SKey = _componentType.PossibleSKeys.First();
                // Subscribes the new validators so edits to their Input re-evaluate CanExecute.
                foreach (ConfigurationManager.SupplementaryAttribute p in supplementaryAttributes) p.Validator.PropertyChanged +=
                        Validator_PropertyChanged;
                UpdateCanExecute(); // Attribute sind jetzt zugewiesen
                BuildParameters();
                // Equipment forces element-level selection: the view model flags, the selector,
                // the toggle button and the editor are all switched together.
                if (ComponentTypeString == "EQUIPMENT")
                {
                    IsEquipment = true;
                    TypeEnabled = false;
                    FamilyEnabled = false;
                    this.ElementEditor.ElementSelector.SelectionLevelChanged(ElementSelector.SelectionLevel.Element);
                    this.ElementEditor.SelectElementButton.IsChecked = true;
                    this.ElementEditor.ChangeSelectionLevel(ElementSelector.SelectionLevel.Element);
                }
                // Pipes switch to type-level selection and disable family selection.
                if (ComponentTypeString == "PIPE")
                {
                    FamilyEnabled = false;
                    this.ElementEditor.ElementSelector.SelectionLevelChanged(ElementSelector.SelectionLevel.Type);
                    this.ElementEditor.SelectTypeButton.IsChecked = true;
                    this.ElementEditor.ChangeSelectionLevel(ElementSelector.SelectionLevel.Type);

                }
            }
        }
        public string ComponentTypeString
        {
            get => _componentTypeString;
            set
            {
                if (_componentTypeString == value) return;
                _componentTypeString = value;
                OnPropertyChanged(nameof(ComponentTypeString));
                BuildParameters();
            }
        }
        public ConfigurationManager.SKey SKey
        {
            get => _sKey;
            set
            {
                if (ReferenceEquals(_sKey, value)) return;
                _sKey = value;
                OnPropertyChanged(nameof(SKey));
                // Dependent state is reset before the new key is applied; NeedsEndType goes to
                // false and is then set again from the key.
                PlaceholderEndType = null;
                NeedsEndType = false;
                // A null SKeystring rebuilds the rows but keeps the current Verbindungselement,
                // because the suffix check runs only for non-null strings.
                SKeystring = null;
                ValidateAll();
                if (SKey == null) return;
                NeedsEndType = SKey.NeedsEndType;
                // The raw key is stored here; a "**" in it is replaced once an end type is chosen.
                SKeystring = SKey.Key;
            }
        }
        public string SKeystring
        {
            get => _sKeystring;
            set
            {
                if (_sKeystring == value) return;
                _sKeystring = value;
                OnPropertyChanged(nameof(SKeystring));
                BuildParameters();
                // Expects ComponentType to be set whenever a non-null key arrives, because its
                // Name is read in the FLANGE check.
                if (SKeystring != null)
                {
                    // Suffix "CL" gives a clamped connection element; the type name FLANGE or the
                    // suffix "FL" gives a flanged one; any other key clears it. The "CL" check
                    // comes first, so it wins for a FLANGE type.
                    if (SKeystring.EndsWith("CL")) Verbindungselement = new Clamped();
                    else if (ComponentType.Name == "FLANGE" || SKeystring.EndsWith("FL")) Verbindungselement = new Flanged();
                    else Verbindungselement = null;
                }

            }
        }
        public ConfigurationManager.PlaceholderEndType PlaceholderEndType
        {
            get => _placeholderEndType;
            set
            {
                if (ReferenceEquals(_placeholderEndType, value)) return;
                _placeholderEndType = value;
                OnPropertyChanged(nameof(PlaceholderEndType));
                ValidateAll();
                // Clearing the end type, as the SKey setter does, leaves SKeystring as it is.
                if (PlaceholderEndType == null) return;
                if (SKeystring != null)
                {
                    // Always rebuilds from the stored SKey's original key, so a second end type
                    // choice replaces "**" again instead of editing the already replaced string;
                    // for example, a key "AB**" and an end type key "XY" give "ABXY".
                    SKeystring = SKey.Key.Replace("**", PlaceholderEndType.Key);
                }
            }
        }
        public string LongDescription
        {
            get => _longDescription;
            set
            {
                if (_longDescription == value) return;
                _longDescription = value;
                OnPropertyChanged(nameof(LongDescription));
                BuildParameters();
            }
        }
        public string ConnectionReference
        {
            get => _connectionReference;
            set
            {
                if (_connectionReference == value) return;
                _connectionReference = value;
                OnPropertyChanged(nameof(ConnectionReference));
                BuildParameters();
            }
        }
        public bool NeedsEndType
        {
            get => _needsEndType;
            set
            {
                if (_needsEndType == value) return;
                _needsEndType = value;
                OnPropertyChanged(nameof(NeedsEndType));
                ValidateAll();
                BuildParameters();
            }
        }
        public Verbindungselement Verbindungselement
        {
            get => _verbindungselement;
            set
            {
                if (ReferenceEquals(_verbindungselement, value)) return;
                _verbindungselement = value;
                // A new connection element brings its own attributes, so their validators are
                // pointed at RootElement; the rows are not rebuilt here.
                UpdateValidatorSourceElements();
                OnPropertyChanged(nameof(Verbindungselement));
            }
        }
        /// <summary>
        /// Builds the initial rows with no type or key chosen; ElementEditor must be available
        /// before ComponentType is set, since the EQUIPMENT and PIPE branches use it.
        /// </summary>
        public ElementEditorViewModel(int? AnzahlConectoren, Autodesk.Revit.DB.Element rootElement, ElementEditor elementEditor)
        {
            this.ElementEditor = elementEditor;
            RootElement = rootElement;
            BuildParameters();
        }

        private void ValidateAll()
        {
            // The SKey choice is enabled only once a component type exists.
            CanChooseSKey = ComponentType != null;
            UpdateCanExecute();
        }
        /// <summary>
        /// CanExecute is true only when a component type is set and no validator of the type's
        /// supplementary attributes reports errors; the connection element's attributes are not
        /// checked here.
        /// </summary>
        private void UpdateCanExecute()
        {
            CanExecute = true;
            if (supplementaryAttributes != null && supplementaryAttributes.Any(p => p.Validator.HasErrors)) CanExecute = false;
            if (ComponentType == null) CanExecute = false;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        private void Validator_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only changes to a validator's Input re-evaluate CanExecute; other property changes
            // are ignored.
            if (e.PropertyName == nameof(CustomValidator.Input)) UpdateCanExecute();

        }
        /// <summary>
        /// Recreates the four rows in a fixed order: component type, SKey, end type, then
        /// description or connection reference. It runs from many setters, so a single component
        /// type change rebuilds the rows several times, each time with new row objects.
        /// </summary>
        private void BuildParameters()
        {
            requiredParameters.Clear();
            requiredParameters.Add(new ParameterEntry()
            {
                Parameter = i18n.GetString(
                      "ComponentType"),
                Wert = i18n.GetString(
                      "Button_Choose"),
                DataGridCellType = DataGridCellType.ComponentTypeButton,
                WertInPcf = ComponentTypeString,

            });
            requiredParameters.Add(new ParameterEntry()
            {
                Parameter = i18n.GetString(
                      "SKey"),
                Wert = i18n.GetString(
                      "Button_Choose"),
                DataGridCellType = DataGridCellType.SKeyButton,
                WertInPcf = SKeystring,
                IsNeeded = ComponentType?.Name != "PIPE" && ComponentType?.Name != "EQUIPMENT",
                CanChooseSKey = CanChooseSKey,
            });
            requiredParameters.Add(new ParameterEntry()
            {
                Parameter = i18n.GetString(
                      "EndType"),
                Wert = "",
                DataGridCellType = DataGridCellType.ComboBox,
                IsNeeded = NeedsEndType,
                _elementEditorViewModel = this,
                PlaceholderEndType = this.PlaceholderEndType
            });
            requiredParameters.Add(new ParameterEntry()
            {
                _elementEditorViewModel = this,
                Parameter = IsEquipment
                ? i18n.GetString("ConnectionReference")
                : i18n.GetString("LongDescription"),
                LongDescription = LongDescription,
                ConnectionReference = ConnectionReference,
                DataGridCellType = DataGridCellType.LongDescription,
                WertInPcf = ParameterHelper.GetParameterValueWithResolvedPlaceholders(
                    RootElement,
                    IsEquipment ? ConnectionReference : LongDescription
                ),
                IsEquipment = IsEquipment // <-- wichtig!
            });
            OnPropertyChanged(nameof(requiredParameters));




        }
    }

    /// <summary>
    /// Each row holds its values and forwards edits of end type, description and connection
    /// reference to the view model, so _elementEditorViewModel must be set before those setters
    /// run.
    /// </summary>
    public class ParameterEntry : INotifyPropertyChanged
    {
        public bool IsNeeded { get; set; } = true;
        public string Parameter { get; set; }
        public string Wert { get; set; }
        public string WertInPcf { get; set; }
        public bool CanChooseSKey { get; set; } = false;

        private PlaceholderEndType _placeholderEndType;
        public PlaceholderEndType[] PlaceholderEndTypes { get; set; } = ConfigurationManager.PlaceholderEndTypes;
        public PlaceholderEndType PlaceholderEndType
        {
            get => _placeholderEndType;
            set
            {
                if (ReferenceEquals(_placeholderEndType, value)) return;
                _placeholderEndType = value;
                // Forwarding makes the view model rebuild SKeystring and then the rows, so after
                // an end type choice this row is replaced by a new one carrying the same end type.
                _elementEditorViewModel.PlaceholderEndType = PlaceholderEndType;
                OnPropertyChanged(nameof(PlaceholderEndType));
            }
        }

        private string _longDescription;
        private string _connectionReference;
        public string LongDescription
        {
            get => _longDescription;
            set
            {
                if (_longDescription == value) return;
                _longDescription = value;
                OnPropertyChanged(nameof(LongDescription));
                // The view model's LongDescription setter rebuilds the rows, replacing this entry;
                // ConnectionReference behaves the same way below.
                _elementEditorViewModel.LongDescription = LongDescription;
            }
        }
        public string ConnectionReference
        {
            get => _connectionReference;
            set
            {
                if (_connectionReference == value) return;
                _connectionReference = value;
                OnPropertyChanged(nameof(ConnectionReference));
                _elementEditorViewModel.ConnectionReference = ConnectionReference;
            }
        }
        public string DataGridCellTypeResolved
        {
            get
            {
                return IsEquipment ? "ConnectionReference" : "LongDescription";
            }

        }
        // Zellwert der Spalte "Value" im Fenster: in der Beschreibungszeile Beschreibung bzw. Verbindungsreferenz, sonst Wert
        public string Value
        {
            // In the description row it reads and writes ConnectionReference for equipment and
            // LongDescription otherwise; in every other row it uses Wert, which raises no change
            // event and does not reach the view model.
            get => DataGridCellType != DataGridCellType.LongDescription ? Wert : IsEquipment ? ConnectionReference : LongDescription;
            set { if (DataGridCellType != DataGridCellType.LongDescription) Wert = value; else if (IsEquipment) ConnectionReference = value; else LongDescription = value; }
        }
        public DataGridCellType DataGridCellType { get; set; }
        public bool IsEquipment { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public ElementEditorViewModel _elementEditorViewModel { get; set; }
    }

    public class ElementSelector
    {
        public enum SelectionLevel { None, Family, Type, Element }

        /// <summary>
        /// Updated by Select and by SelectionLevelChanged to the last level requested.
        /// </summary>
        public SelectionLevel _selectionLevel = SelectionLevel.None;
        private readonly UIDocument _uidoc = null;
        private readonly Autodesk.Revit.DB.Document _doc = null;
        private readonly Autodesk.Revit.UI.Selection.Selection _selection = null;

        /// <summary>
        /// Null until Select finds an element; SelectionLevelChanged does nothing while it is null.
        /// </summary>
        public Autodesk.Revit.DB.Element RootElement = null;
        public Dictionary<string, string> RootElementValues = new Dictionary<string, string>();

        public List<Element> TypeSelection = new List<Element>();
        public List<Element> FamilySelection = new List<Element>();
        // Guard-Flag, um parallele Auswahlen zu verhindern
        private int _isPicking = 0;

        public ElementSelector(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _doc = _uidoc.Document;
            _selection = _uidoc.Selection;
        }

        /// <summary>
        /// Resets the root element, its values and both lists first, so a cancelled or failed run
        /// leaves them empty rather than stale.
        /// </summary>
        public void Select(SelectionLevel lvl, ElementId elid = null)
        {
            _selectionLevel = lvl;
            // Reset state
            RootElement = null;
            RootElementValues = new Dictionary<string, string>();
            TypeSelection.Clear();
            FamilySelection.Clear();

            try
            {
                // 1) Try existing selection or pick
                if (elid == null || elid == ElementId.InvalidElementId)
                {
                    var selected = _selection.GetElementIds();
                    // Exactly one preselected element is used without prompting; none or several
                    // fall through to an interactive pick.
                    if (selected != null && selected.Count == 1)
                    {
                        var idToUse = selected.First();
                        RootElement = _doc.GetElement(idToUse);
                    }
                    else
                    {
                        // Guard: nur eine Auswahl gleichzeitig zulassen
                        if (Interlocked.CompareExchange(ref _isPicking, 1, 0) == 1)
                        {
                            Logger.Write("A pick operation is already in progress.", LogLevel.Warning);
                            return;
                        }

                        try
                        {
                            Logger.Write("Starting PickObject for model element.", LogLevel.Debug);
                            var reference = _selection.PickObject(ObjectType.Element, new SelectionFilter(), "Select Model Element");
                            RootElement = _doc.GetElement(reference);
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                        {
                            Logger.Write("Pick operation canceled by user.", LogLevel.Info);
                            return;
                        }
                        catch (Autodesk.Revit.Exceptions.InvalidOperationException invalidOpex)
                        {
                            Logger.Write(invalidOpex, LogLevel.Error);
                            return;
                        }
                        finally
                        {
                            // The finally block clears the guard after a success, a cancel or an
                            // error alike, so the next Select can pick again.
                            Interlocked.Exchange(ref _isPicking, 0);
                            Logger.Write("PickObject guard released.", LogLevel.Debug);
                        }
                    }
                }
                else
                {
                    RootElement = _doc.GetElement(elid);
                }

                if (RootElement == null)
                {
                    Logger.Write("RootElement is null. Nothing to process.", LogLevel.Debug);
                    return;
                }

                RootElementValues = ParameterHelper.ParseElementValuesToDictionary(RootElement);

                // 2) Build family / type lists directly (instead of ChangeSelectionLevel)
                if (RootElement is FamilyInstance fil)
                {
                    ElementId typeId = fil.Symbol.Id;
                    var family = fil.Symbol.Family;

                    // Family: alle Exemplare der Familie
                    FamilySelection = new FilteredElementCollector(_doc)
                        .OfClass(typeof(FamilyInstance))
                        .Cast<FamilyInstance>()
                        .Where(e => e.Symbol.Family.Id == family.Id)
                        .Cast<Element>()
                        .ToList();

                    // Type: alle Exemplare mit dem gleichen Typ
                    TypeSelection = new FilteredElementCollector(_doc)
                        .OfClass(typeof(FamilyInstance))
                        .Where(e => e.GetTypeId() == typeId)
                        .ToList();
                }
                else if (RootElement is MEPCurve pipe)
                {
                    ElementId typeId = pipe.GetTypeId();

                    TypeSelection = new FilteredElementCollector(_doc)
                        .OfClass(typeof(MEPCurve))
                        .Where(e => e.GetTypeId() == typeId)
                        .ToList();
                }

                // 3) Selektion am View setzen
                SelectionLevelChanged(lvl);
            }
            catch (Exception ex)
            {
                // Other exceptions are logged and swallowed, which can leave the root element and
                // lists partly filled.
                Logger.Write(ex, LogLevel.Error);
            }
        }


        public void SelectionLevelChanged(SelectionLevel lvl)
        {
            // Without a root element nothing changes, not even _selectionLevel; level None updates
            // the level without touching the selection.
            if (_uidoc != null && RootElement != null)
            {
                if (lvl == SelectionLevel.Family && RootElement is MEPCurve)
                {
                    var elementIds = TypeSelection.Select(e => e.Id).ToList();
                    _selection.SetElementIds(elementIds);
                }
                else if (lvl == SelectionLevel.Family)
                {
                    var elementIds = FamilySelection.Select(e => e.Id).ToList();
                    _selection.SetElementIds(elementIds);
                }
                else if (lvl == SelectionLevel.Type)
                {
                    var elementIds = TypeSelection.Select(e => e.Id).ToList();
                    _selection.SetElementIds(elementIds);
                }
                else if (lvl == SelectionLevel.Element)
                {
                    _selection.SetElementIds(new List<ElementId> { RootElement.Id });
                }
                _selectionLevel = lvl;
            }
        }
    }
    /// <summary>
    /// Without ids it accepts family instances and MEP curves other than pipe insulation; with ids
    /// it accepts only those elements.
    /// </summary>
    public class SelectionFilter : ISelectionFilter
    {
        private readonly HashSet<ElementId>? _allowedIds;

        public SelectionFilter()
        {
        }

        // nur diese Elemente dürfen gewählt werden
        public SelectionFilter(IEnumerable<ElementId> allowedIds)
        {
            _allowedIds = new HashSet<ElementId>(allowedIds);
        }

        public bool AllowElement(Element e)
        {
            // When an id set is given, membership alone decides and the type rule is skipped.
            if (_allowedIds != null)
                return _allowedIds.Contains(e.Id);

            // akzeptiere FamilyInstance und Pipe/Duct, aber ignoriere PipeInsulation
            return (e is FamilyInstance || e is MEPCurve) && !(e is PipeInsulation);
        }

        /// <summary>
        /// Every reference is rejected, so element picks depend on AllowElement.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position)
        {
            return false;
        }
    }
}

/*
 * Provides a modeless Revit window for editing the PCF values of a selected element and writing
 * them back to its family, its type or the element alone. At most one window exists at a time:
 * ShowWindow creates it under a lock, and the Closed handler clears the static instance. After a
 * selection, the root element's parameter values are parsed into a dictionary and loaded into a
 * fresh view model by ReadDictionaryToModel. WriteDictionary builds such a dictionary from the
 * view model. Save stores it in a per-family cache and passes it, with the elements chosen by the
 * selection level, to a static handler that an ExternalEvent runs in Revit's API context.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using SOLRONIX.ElementEditorFolder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace SOLRONIX.ElementEditorFolder
{
    public partial class ElementEditor : Window
    {
        //Constants to remove maximize button from the window
        private const int GWL_STYLE = -16;
        /// <summary>
        /// Style bit for the maximize box; Window_SourceInitialized clears it in the style read
        /// with GWL_STYLE.
        /// </summary>
        private const int WS_MAXIMIZEBOX = 0x10000;

        #region Properties
        /// <summary>
        /// Static, so every window instance shares this one handler. Save loads it with a command,
        /// values and target elements before raising the event.
        /// </summary>
        private static ElementHandler _elementHandler = new ElementHandler();
        /// <summary>
        /// Created once for the static handler and reused by later windows, because the constructor
        /// assigns it only while it is null.
        /// </summary>
        private static ExternalEvent _elementEvent;
        private readonly UIApplication _uiapp;
        private ElementEditorViewModel _viewModel;
        /// <summary>
        /// Decides which elements Save writes to. RadioButton_Checked and ChangeSelectionLevel
        /// replace it, and any unmatched radio button name yields None.
        /// </summary>
        ElementSelector.SelectionLevel _selectionLevel = ElementSelector.SelectionLevel.Family;    // Default selection level is Family


        /// <summary>
        /// Holds the root element and the family and type selections that Save chooses from.
        /// </summary>
        public ElementSelector ElementSelector { get; set; }
        #endregion Properties

        #region WindowControl 
        // Import functions from user32.dll
        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        /// <summary>
        /// Together with GetWindowLong, reads and rewrites the native window style, which WPF has
        /// no property for.
        /// </summary>
        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Guards _instance so that ShowWindow and CloseWindow never create or close two windows at
        /// once.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Single open editor. It is set in ShowWindow and reset to null by the Closed handler, so
        /// the next ShowWindow builds a fresh window.
        /// </summary>
        private static ElementEditor? _instance;
        #endregion WindowControl

        // Constructor
        private ElementEditor(UIApplication uiapp, Dictionary<string, string> savedValues = null)
        {
            // Set the document
            _uiapp = uiapp;
            // Built from the document active when the window opens, so later selections are read
            // through that UI document.
            ElementSelector = new ElementSelector(_uiapp.ActiveUIDocument);

            // Set window icon (embedded resource, keine externe Datei)
            try
            {
                // A missing or unreadable icon is ignored and the window keeps the default icon.
                this.Icon = Buttons.LoadEmbeddedImage("SOLRONIX_icon.ico");
            }
            catch { }

            // Set up the UI
            InitializeComponent();
            // Runs after InitializeComponent, because it sets headers on named controls that
            // InitializeComponent creates.
            LoadStrings();

            // Loads the component types, s-keys and placeholder end types that
            // ReadDictionaryToModel matches names against.
            ConfigurationManager.DeserializeAll();

            // No view model has been built yet, so this is null until an element with connectors
            // is found below.
            this.DataContext = _viewModel;


            //set rvit as owner
            SetRevitAsOwner(uiapp);

            // The native handle exists only once the source is initialized, so the style change
            // and bounds restore wait for this event.
            this.SourceInitialized += Window_SourceInitialized;

            // ReadDictionaryToModel writes into _viewModel, so saved values can only land if a
            // view model already exists.
            if (savedValues != null)
                ReadDictionaryToModel(savedValues);
            // ExternalEvent.Create needs Revit's API context, which the constructor runs in when
            // called from a command.
            _elementEvent ??= ExternalEvent.Create(_elementHandler); // ein Event für den statischen Handler

            // Kept off until SelectButton_Click finds cached values for the element's family.
            AutoFillButton.IsEnabled = false;


            // Find selected elements
            ICollection<ElementId> selection = _uiapp.ActiveUIDocument.Selection.GetElementIds();
            // A value is pre-loaded only when exactly one element is selected; zero or several
            // selections open an empty editor.
            if (selection is not null && selection.Count == 1)
            {
                // Set default settings
                ElementSelector.SelectionLevel newSelectionLevel = _selectionLevel;
                // Uses the default Family level, because no radio button has changed
                // _selectionLevel yet.
                ElementSelector.Select(newSelectionLevel);


                // Get attached elements
                ConnectorSet connectorSet = PCF_Builder.GetConnectorSet(ElementSelector.RootElement);


                // Null when the root element yields no connector set, so one null check covers
                // both no set and an empty set.
                int? count = connectorSet?.Cast<Connector>().ToList().Count();
                // An element without connectors gets a warning and no view model, so the window
                // stays empty.
                if (count is null || (int)count < 1)
                {
                    // The dialog is only informative; its boolean result is not used here.
                    WorkingView.CreateTaskDialogWithResult(PCF_Builder.ParsingErrorType.Warning, "No Connectors", "No connectors found or selected element.", false, "Mehr Infos hier", "https://support.example/kontakt/");
                }
                else
                {
                    // Set up the view model
                    _viewModel = new ElementEditorViewModel(count, ElementSelector.RootElement, this);
                    // Rebinding the DataContext is needed because the view model is replaced and
                    // not updated in place.
                    this.DataContext = _viewModel;
                    // Parses the element's current parameter values into a dictionary and fills
                    // the new view model from it.
                    ReadDictionaryToModel(ParameterHelper.ParseElementValuesToDictionary(ElementSelector.RootElement));

                }
            }
        }

        /// <summary>
        /// Removes the maximize button, then restores the size and position stored by
        /// Window_Closing.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // Get window handle
            IntPtr hwnd = new WindowInteropHelper((Window)sender).Handle;
            // Get window style
            int style = GetWindowLong(hwnd, GWL_STYLE);
            // Remove maximize button
            SetWindowLong(hwnd, GWL_STYLE, style & ~WS_MAXIMIZEBOX);

            // Restore window position and size
            try
            {
                // Width and height are applied only when both are positive, so an unset zero size
                // keeps the XAML defaults.
                if (Globals.ElementEditorWindowWidth > 0 && Globals.ElementEditorWindowHeight > 0)
                {
                    this.Width = Globals.ElementEditorWindowWidth;
                    this.Height = Globals.ElementEditorWindowHeight;
                }
                // A position is restored only when both top and left are non-zero, so a stored
                // left or top of exactly 0 leaves the default position.
                if (Globals.ElementEditorWindowTop != 0 && Globals.ElementEditorWindowLeft != 0)
                {
                    this.Top = Globals.ElementEditorWindowTop;
                    this.Left = Globals.ElementEditorWindowLeft;
                }
            }
            catch (Exception ex)
            {
                // A failed restore is logged and the window opens with its default bounds.
                Logger.Write(ex, LogLevel.Error, "Window_SourceInitialized", "Z:\\09_Softwareentwicklung\\Addins\\001 PCF Exporter\\01_src\\V21-26\\SOLRONIX\\elementeditorfolder\\01_ElementEditor.xaml.cs");
            }
        }

        /// <summary>
        /// Entry point for opening the editor. It creates the window on the first call and only
        /// brings the existing one forward after that.
        /// </summary>
        public static void ShowWindow(UIApplication uiapp)
        {
            // Checking and assigning _instance inside the lock stops two callers from each
            // creating a window.
            lock (_lock)
            {
                // _instance is null before the first call and again after each close.
                if (_instance is null)
                {
                    _instance = new ElementEditor(uiapp);
                    // Resets the singleton when the window closes by any path, so a closed window
                    // is never reactivated.
                    _instance.Closed += (sender, e) => _instance = null;
                    // Show instead of ShowDialog keeps the window modeless, which is why writes go
                    // through the ExternalEvent.
                    _instance.Show();
                }
                else
                {
                    // Brings the open window to the front; the new uiapp is not used in this case.
                    _instance.Activate();
                }
            }
        }
        /// <summary>
        /// Saves the window bounds before the window closes, then goes through the shared
        /// CloseWindow path.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // RestoreBounds gives the normal-state size and position, so a window closed while
            // minimized still saves usable values.
            try
            {
                //Save window position in registry
                Globals.ElementEditorWindowWidth = RestoreBounds.Width;
                // These four values are what Window_SourceInitialized reads the next time the
                // window opens.
                Globals.ElementEditorWindowHeight = RestoreBounds.Height;
                // Top and left are stored together and restored only together.
                Globals.ElementEditorWindowTop = RestoreBounds.Top;
                // A left value of 0 saved here is not restored at the next opening.
                Globals.ElementEditorWindowLeft = RestoreBounds.Left;
            }
            catch (Exception ex)
            {
                // A failed save of the bounds is logged and does not stop the window from closing.
                Logger.Write(ex, LogLevel.Error, "Window_Closing", "Z:\\09_Softwareentwicklung\\Addins\\001 PCF Exporter\\01_src\\V21-26\\SOLRONIX\\elementeditorfolder\\01_ElementEditor.xaml.cs");
            }

            // Runs the shared close path after the bounds are saved.
            CloseWindow();
        }

        /// <summary>
        /// Static, so code that holds no reference to the window can still close it.
        /// </summary>
        public static void CloseWindow()
        {
            // Takes the same lock as ShowWindow, so closing and opening never overlap.
            lock (_lock)
            {
                // Does nothing when no window is open.
                if (_instance is not null)
                {
                    // Errors while closing are logged and not thrown to the caller.
                    try
                    {
                        // Dispatcher.Invoke runs Close on the window's own UI thread, so a caller
                        // on another thread can still close it.
                        _instance.Dispatcher.Invoke(() =>
                        {
                            // Closing raises Closed, which resets _instance to null.
                            _instance.Close();
                        });
                    }
                    catch (Exception ex)
                    {
                        // A failed close is only logged, and _instance stays set until Closed
                        // fires.
                        Logger.Write(ex, LogLevel.Error, "CloseWindow", "Z:\\09_Softwareentwicklung\\Addins\\001 PCF Exporter\\01_src\\V21-26\\SOLRONIX\\elementeditorfolder\\01_ElementEditor.xaml.cs");
                    }
                }
            }
        }

        /// <summary>
        /// Makes the Revit main window the native owner, so the editor stays above Revit and
        /// minimizes with it.
        /// </summary>
        private void SetRevitAsOwner(UIApplication uiapp)
        {
            try
            {
                // A zero handle means no main window is available, and the editor then stays
                // unowned.
                IntPtr revitHandle = uiapp.MainWindowHandle;
                if (revitHandle != IntPtr.Zero)
                {
                    // WindowInteropHelper allows a WPF window to have a Win32 owner before its own
                    // handle exists.
                    var helper = new WindowInteropHelper(this);
                    // This runs in the constructor, before Show, which is when the owner takes
                    // effect.
                    helper.Owner = revitHandle;
                }
            }
            catch (Exception ex)
            {
                // If setting the owner fails, the error is logged and the window still opens
                // unowned.
                Logger.Write(ex, LogLevel.Error, "SetRevitAsOwner", "Z:\\09_Softwareentwicklung\\Addins\\001 PCF Exporter\\01_src\\V21-26\\SOLRONIX\\elementeditorfolder\\01_ElementEditor.xaml.cs");
            }
        }

        private void DataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        #region ReadModel/Form

        /// <summary>
        /// Consumes the dictionary: each fixed key is removed once handled, so the remaining
        /// entries are the PCF parameters matched against supplementaryAttributes. The caller's
        /// dictionary is changed. Every key is read inside the COMPONENTTYPE branch, so a
        /// dictionary without that key changes nothing.
        /// </summary>
        public void ReadDictionaryToModel(Dictionary<string, string> dictionary)
        {
            // A null dictionary leaves the view model unchanged.
            if (dictionary == null) return;

            // component type
            if (dictionary.ContainsKey("COMPONENTTYPE"))
            {
                // The component type is matched by exact name against the loaded configuration.
                _viewModel.ComponentType = ConfigurationManager.ComponentTypes.FirstOrDefault(type => type.Name == dictionary["COMPONENTTYPE"]);

                // An unknown component type stops the read here, so s-key, description and
                // parameters stay unset because they depend on it.
                if (_viewModel.ComponentType == null)
                {
                    // The type name that could not be matched is logged.
                    Logger.Write("ComponentType " + dictionary["COMPONENTTYPE"] + " not found", LogLevel.Error, "ReadDictionaryToModel", "Z:\\09_Softwareentwicklung\\Addins\\001 PCF Exporter\\01_src\\V21-26\\SOLRONIX\\elementeditorfolder\\01_ElementEditor.xaml.cs");
                    // Returning here leaves all remaining keys in the caller's dictionary.
                    return;
                }

                // Removed so that it is not mistaken for a parameter below.
                dictionary.Remove("COMPONENTTYPE");

                // s-key
                if (dictionary.ContainsKey("SKEY"))
                {
                    // S-keys are only valid within the component type just matched.
                    string skeyname = dictionary["SKEY"];
                    // An exact match against the type's possible s-keys is tried first.
                    _viewModel.SKey = _viewModel.ComponentType.PossibleSKeys.FirstOrDefault(sKey => sKey.Key == skeyname);

                    // Fallback: the first two characters plus "**" name a placeholder s-key, and
                    // the rest names its end type. For "XYZ" the lookup is "XY**" with end type
                    // "Z". Shorter keys leave SKey null.
                    if (_viewModel.SKey == null && skeyname.Length >= 2) // Platzhalter-SKEY: zwei Zeichen + Endtyp
                    {
                        // Reads the same SKEY value again for the placeholder split.
                        var skey = dictionary["SKEY"];

                        // Everything after the first two characters is the end type key; for "XY"
                        // it is the empty string.
                        string placeholderEndtype = skey.Substring(2);

                        // Remove(2) keeps the first two characters. Both lookups may yield null if
                        // nothing matches.
                        _viewModel.SKey = _viewModel.ComponentType.PossibleSKeys.FirstOrDefault(SKey => SKey.Key == skey.Remove(2) + "**");
                        // The end type comes from the global placeholder list and not from the
                        // component type.
                        _viewModel.PlaceholderEndType = ConfigurationManager.PlaceholderEndTypes.FirstOrDefault(placeholderEndType => placeholderEndType.Key == placeholderEndtype);
                    }

                    // remove handled key
                    dictionary.Remove("SKEY");
                }

                // ItemDescription
                if (dictionary.ContainsKey("ITEM-DESCRIPTION"))
                {
                    // Copied as-is, with no lookup against the configuration.
                    _viewModel.LongDescription = dictionary["ITEM-DESCRIPTION"];

                    // Logs only when the stored value itself is null.
                    if (_viewModel.LongDescription == null)
                        Logger.Write("ITEM-DESCRIPTION " + dictionary["ITEM-DESCRIPTION"] + " not found", LogLevel.Error, "ReadDictionaryToModel", "Z:\\09_Softwareentwicklung\\Addins\\001 PCF Exporter\\01_src\\V21-26\\SOLRONIX\\elementeditorfolder\\01_ElementEditor.xaml.cs");
                    // Removed so that it does not count as a parameter below.
                    dictionary.Remove("ITEM-DESCRIPTION");
                }

                // connection type
                if (dictionary.ContainsKey("CONNECTION-REFERENCE"))
                {
                    // Copied as-is, like the description.
                    _viewModel.ConnectionReference = dictionary["CONNECTION-REFERENCE"];

                    // Logs only when the stored value itself is null.
                    if (_viewModel.ConnectionReference == null)
                        Logger.Write("CONNECTION-REFERENCE " + dictionary["CONNECTION-REFERENCE"] + " not found", LogLevel.Error, "ReadDictionaryToModel", "Z:\\09_Softwareentwicklung\\Addins\\001 PCF Exporter\\01_src\\V21-26\\SOLRONIX\\elementeditorfolder\\01_ElementEditor.xaml.cs");

                    // Removed so that it does not count as a parameter below.
                    dictionary.Remove("CONNECTION-REFERENCE");
                }

                // connection element
                if (dictionary.ContainsKey("VERBINDUNGSELEMENT"))
                {
                    // Read and removed before conversion, so the key is consumed even if the
                    // helper finds nothing.
                    string verbindungselement = dictionary["VERBINDUNGSELEMENT"];
                    dictionary.Remove("VERBINDUNGSELEMENT");

                    // Turns the stored text back into the object that WriteDictionary writes out
                    // with ToString.
                    _viewModel.Verbindungselement = VerbindungsElementHelper.GetVerbindungselement(verbindungselement);
                }

                // PCF Parameter
                if (dictionary.Keys.Count == 0)
                {
                    // With no keys left, the supplementary attributes keep their current inputs.
                    Logger.Write("No parameters found", LogLevel.Error, "ReadDictionaryToModel", "Z:\\09_Softwareentwicklung\\Addins\\001 PCF Exporter\\01_src\\V21-26\\SOLRONIX\\elementeditorfolder\\01_ElementEditor.xaml.cs");
                    return;
                }
                // The view model defines which parameters are read; dictionary entries with no
                // matching attribute name are ignored.
                foreach (var supplementaryAttribute in _viewModel.supplementaryAttributes)
                {
                    // Looked up by the attribute's name, the same key WriteDictionary uses.
                    if (!dictionary.TryGetValue(supplementaryAttribute.Name, out string? input))
                    {
                        // A missing parameter is logged at Info level, and that attribute keeps
                        // its current input.
                        Logger.Write("Parameter " + supplementaryAttribute.Name + " not found in dictionary", LogLevel.Info, "ReadDictionaryToModel", "Z:\\09_Softwareentwicklung\\Addins\\001 PCF Exporter\\01_src\\V21-26\\SOLRONIX\\elementeditorfolder\\01_ElementEditor.xaml.cs");
                        continue;
                    }
                    // The value goes through the validator's Input, the same property
                    // WriteDictionary reads back.
                    supplementaryAttribute.Validator.Input = input;
                }
            }
        }

        /// <summary>
        /// Builds a new dictionary from the view model in the key format ReadDictionaryToModel
        /// reads. Only non-empty values are added. Dictionary.Add throws on a repeated key, so
        /// attribute names must differ from each other and from the fixed keys.
        /// </summary>
        public Dictionary<string, string> WriteDictionary()
        {
            // A new dictionary on each call, so Save's two calls produce separate copies.
            Dictionary<string, string> dictionary = new();

            // Component Type
            if (!string.IsNullOrEmpty(_viewModel.ComponentTypeString))
                dictionary.Add("COMPONENTTYPE", _viewModel.ComponentType.Name);
            // SKeystring
            if (!string.IsNullOrEmpty(_viewModel.SKeystring))
                if (_viewModel.ComponentType?.Name != "PIPE")
                    dictionary.Add("SKEY", _viewModel.SKeystring);
            //ItemDescription
            if (!string.IsNullOrEmpty(_viewModel.LongDescription))
                dictionary.Add("ITEM-DESCRIPTION", _viewModel.LongDescription);
            //Connection Reference
            if (!string.IsNullOrEmpty(_viewModel.ConnectionReference))
                dictionary.Add("CONNECTION-REFERENCE", _viewModel.ConnectionReference);

            // Each attribute needs a non-null name and input to be written.
            if (_viewModel.supplementaryAttributes != null)
            {
                // Attributes are written in their list order.
                foreach (var supplementaryAttribute in _viewModel.supplementaryAttributes)
                {
                    // An attribute with no input is left out, not written as an empty value.
                    if (supplementaryAttribute is not null && supplementaryAttribute.Name is not null && supplementaryAttribute.Validator?.Input is not null)
                        dictionary.Add(supplementaryAttribute.Name, supplementaryAttribute.Validator.Input);
                }
            }

            // Stored through ToString so the helper used in ReadDictionaryToModel can convert it
            // back.
            if (_viewModel.Verbindungselement is not null)
            {
                dictionary.Add("VERBINDUNGSELEMENT", _viewModel.Verbindungselement.ToString());
            }

            // Holds only the keys that had values, so an empty view model gives an empty
            // dictionary.
            return dictionary;
        }




        #endregion ReadModel/Form


        #region Events

        // Event handler for selection level

        private void SelectButton_Click(object sender, RoutedEventArgs e)
        {
            // Get selection
            ElementSelector.SelectionLevel newSelectionLevel = _selectionLevel;
            // Applies the current level before the element is read, so the family, type or element
            // lists match the chosen radio button.
            ElementSelector.Select(newSelectionLevel);

            // Change UI Controls
            ConnectorSet connectorSet = PCF_Builder.GetConnectorSet(ElementSelector.RootElement);
            // Connectors are counted the same way as in the constructor.
            int? count = connectorSet?.Cast<Connector>().ToList().Count();
            // Null or zero connectors give a warning, and the previous view model stays in place.
            if (count is null || (int)count < 1)
            {
                // The warning shows without the window being rebuilt.
                WorkingView.CreateTaskDialogWithResult(PCF_Builder.ParsingErrorType.Warning, "No Connectors", "No connectors found or selected element.", false, "Mehr Infos hier", "https://support.example/kontakt/");
            }
            else
            {
                // Katalog neu laden: Attributliste und Eingaben des vorigen Elements verwerfen (wie beim Öffnen)
                ConfigurationManager.DeserializeAll();
                // A new view model for each selection, so nothing carries over from the element
                // shown before.
                _viewModel = new ElementEditorViewModel(count, ElementSelector.RootElement, this);
                // The DataContext must point at the new instance for the bindings to follow.
                this.DataContext = _viewModel;
                // Loads the element's stored parameter values into the new model.
                ReadDictionaryToModel(ParameterHelper.ParseElementValuesToDictionary(ElementSelector.RootElement));


                // Runs after the stored values are read, so a pipe always ends up with the PIPE
                // component type whatever was stored.
                if (ElementSelector.RootElement is Pipe)
                    _viewModel.ComponentType = ConfigurationManager.ComponentTypes.FirstOrDefault(c => c.Name == "PIPE");

                // Check elements are familie instances
                if (ElementSelector.RootElement is null)
                {
                    // Logged with no dialog; the view model built above stays bound.
                    Logger.Write("RootElement is null", LogLevel.Error, "SelectButton_Click", "Z:\\09_Softwareentwicklung\\Addins\\001 PCF Exporter\\01_src\\V21-26\\SOLRONIX\\elementeditorfolder\\01_ElementEditor.xaml.cs");
                    // Stops before the type lookup, which needs a root element.
                    return;
                }
                // Takes the element's type to reach its family name, the key of the autofill
                // cache.
                ElementId elementId = ElementSelector.RootElement.GetTypeId();
                // The type is loaded from the element's own document.
                ElementType elementType = ElementSelector.RootElement.Document.GetElement(elementId) as ElementType;
                // The family name is the key shared by TryGetValue here and by SaveCache and
                // LoadCache.
                string? familyName = elementType.FamilyName;
                // AutoFill is offered only when Save stored values for this family before; the
                // cached text is not used here.
                _viewModel.AutoFillExists = FamilyCacheHelper.FamilyCache.TryGetValue(familyName, out string cachedValues);

                // Keeps the button in step with the view model flag.
                AutoFillButton.IsEnabled = _viewModel.AutoFillExists;
                // MEPCurve covers pipes as well as other linear MEP elements.
                _viewModel.IsPipe = ElementSelector.RootElement is MEPCurve;

                // When only one component type is available, it is selected without asking.
                if (_viewModel.AvailableComponentTypes.Length == 1)
                    _viewModel.ComponentType = _viewModel.AvailableComponentTypes[0];
            }
        }

        /// <summary>
        /// Maps the checked radio button to a selection level and tells the selector.
        /// </summary>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radioButton)
            {
                // Matched by control name, so renaming a radio button in the markup sends it to
                // None.
                _selectionLevel = radioButton.Name switch
                {
                    "SelectFamilyButton" => ElementSelector.SelectionLevel.Family,
                    "SelectTypeButton" => ElementSelector.SelectionLevel.Type,
                    "SelectElementButton" => ElementSelector.SelectionLevel.Element,
                    _ => ElementSelector.SelectionLevel.None
                };

                // Lets the selector update for the new level before the next Save reads its lists.
                ElementSelector.SelectionLevelChanged(_selectionLevel);

            }
        }

        /// <summary>
        /// Public way to set the level that has the same effect as a radio button; the radio
        /// buttons themselves are not changed here.
        /// </summary>
        public void ChangeSelectionLevel(ElementSelector.SelectionLevel selectionLevel)
        {
            _selectionLevel = selectionLevel;
            // The field and the selector are updated together, so Save and the selector agree on
            // the level.
            ElementSelector.SelectionLevelChanged(selectionLevel);
        }

        // autofill method
        private void AutoFill(object sender, RoutedEventArgs e)
        {
            // Uses the family of the current root element, the key under which Save stored values.
            ElementId elementId = ElementSelector.RootElement.GetTypeId();
            // The cast yields null when the type is not an ElementType.
            ElementType elementType = ElementSelector.RootElement.Document.GetElement(elementId) as ElementType;

            // Without a resolved type nothing is loaded.
            if (elementType is not null)
            {
                // Same family key that SelectButton_Click checked for the button state.
                string? familyName = elementType.FamilyName;

                // The window is passed along with the family name.
                FamilyCacheHelper.LoadCache(familyName, this);
            }
        }

        /// <summary>
        /// Opens a modal list of the component types available for the element.
        /// </summary>
        private void ChooseButtonComponentType_Click(object sender, RoutedEventArgs e)
        {
            // Before any element with connectors is selected, no view model exists and the button
            // does nothing.
            if (_viewModel == null) return; // noch kein Element gewählt
            // Only names are listed, and the view model is handed to the chooser.
            ChooseWindow chooseForm = new ChooseWindow(_viewModel.AvailableComponentTypes.Select(componentType => componentType.Name).ToArray(), _viewModel);
            // ShowDialog blocks until the chooser closes.
            chooseForm.ShowDialog();
        }

        /// <summary>
        /// Opens a modal list of the s-keys allowed for the chosen component type.
        /// </summary>
        private void ChooseButtonSKey_Click(object sender, RoutedEventArgs e)
        {
            // Needs both a view model and a component type, because the s-keys come from that
            // type.
            if (_viewModel?.ComponentType == null) return; // noch kein Element oder Komponententyp gewählt
            // Lists the keys of the current component type's possible s-keys.
            ChooseWindow chooseForm = new ChooseWindow(_viewModel.ComponentType.PossibleSKeys.Select(skey => skey.Key).ToArray(), _viewModel);
            // Blocks until the chooser closes.
            chooseForm.ShowDialog();
        }

        /// <summary>
        /// Saves and then closes. If Save throws, the window stays open with its values.
        /// </summary>
        private void OkayButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Save only queues the write, and the window closes before the handler runs.
                Save();
                // Closing goes through the locked static path, which also resets the singleton.
                CloseWindow();
            }
            catch (Exception ex)
            {
                // The error is logged first, then an error dialog is shown.
                Logger.Write(ex, LogLevel.Error, "OkayButton_Click", "Z:\\09_Softwareentwicklung\\Addins\\001 PCF Exporter\\01_src\\V21-26\\SOLRONIX\\elementeditorfolder\\01_ElementEditor.xaml.cs");
                // Only the error type is passed to the dialog.
                WorkingView.CreateTaskDialogWithResult(PCF_Builder.ParsingErrorType.Error); // Werte wurden nicht übernommen
            }
        }

        /// <summary>
        /// Closes without saving; edits not yet saved are lost.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Same close path as the OK button.
            CloseWindow();
        }

        /// <summary>
        /// Saves and keeps the window open for further edits.
        /// </summary>
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each Apply queues another write through the shared event.
                Save();
            }
            catch (Exception ex)
            {
                // A failure is logged and the window stays open.
                Logger.Write(ex, LogLevel.Error, "ApplyButton_Click", "Z:\\09_Softwareentwicklung\\Addins\\001 PCF Exporter\\01_src\\V21-26\\SOLRONIX\\elementeditorfolder\\01_ElementEditor.xaml.cs");
                // The error dialog matches the one on the OK button.
                WorkingView.CreateTaskDialogWithResult(PCF_Builder.ParsingErrorType.Error); // Werte wurden nicht übernommen
            }
        }

        /// <summary>
        /// Opens the online help; the editor stays as it is.
        /// </summary>
        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the help page without changing the editor.
            OpenOnlineDocumentation.Open();
        }
        /// <summary>
        /// Saves the element's properties to the cache, sets the element values in the handler, and determines the list of elements to process based on the selection level.
        /// </summary>
        /// <remarks>The method retrieves the element's family, saves its properties, and configures the element handler for the specified selection level.</remarks>
        private void Save()
        {
            // Get element type
            ElementId elementId = ElementSelector.RootElement.GetTypeId();
            // Type and family are resolved only for the cache; a missing type skips caching but
            // not the write.
            ElementType elementType = ElementSelector.RootElement.Document.GetElement(elementId) as ElementType;

            // Save element properties
            if (elementType is not null)
            {
                // The family name is the cache key that AutoFill later reads.
                string? familyName = elementType.FamilyName;
                // The cache entry is stored before the write is queued, so a failing write still
                // leaves it stored.
                FamilyCacheHelper.SaveCache(WriteDictionary(), familyName);
            }

            // Save values and elements
            _elementHandler.SetCommand(ElementHandler.Command.WriteElementValues);

            // Built again as a separate dictionary from the one given to the cache.
            var elementValuesDictionary = WriteDictionary();

            // The level decides the scope: all elements of the family, all of the type, only the
            // root element, or none for None.
            List<Element> elements = _selectionLevel switch
            {
                ElementSelector.SelectionLevel.Family => ElementSelector.FamilySelection,
                ElementSelector.SelectionLevel.Type => ElementSelector.TypeSelection,
                ElementSelector.SelectionLevel.Element => new List<Element> { ElementSelector.RootElement },
                _ => new List<Element>()
            };

            // The command is set first, then the values and targets the handler reads when it
            // runs.
            _elementHandler.SetElementValuesAndElements(elementValuesDictionary, elements);
            // Raise only queues the handler; Revit runs it later in its API context, when a
            // modeless window can change the document.
            _elementEvent.Raise();
        }



        #endregion Events

        #region Translation
        /// <summary>
        /// Puts translated strings into the window resources under keys the markup can look up, and
        /// sets the column headers directly.
        /// </summary>
        private void LoadStrings()
        {
            // Keys stay stable while only the looked-up texts differ by language.
            Resources["chooseString"] = SOLRONIX.i18n.GetString("Button_Choose");

            // Labels for the three selection level radio buttons.
            Resources["FamilyString"] = SOLRONIX.i18n.GetString("Button_Family");
            // Label for the type level.
            Resources["TypeString"] = SOLRONIX.i18n.GetString("Button_Type");
            // Label for the element level.
            Resources["ElementString"] = SOLRONIX.i18n.GetString("Button_Element");

            // Headings for the information, required and fasteners sections.
            Resources["InfoString"] = SOLRONIX.i18n.GetString("Ueberschrift_Info");
            // The resource key is spelled the same way the markup uses it.
            Resources["RequieredString"] = SOLRONIX.i18n.GetString("Ueberschrift_Requiered");
            // Heading for the fasteners section.
            Resources["FastenersString"] = SOLRONIX.i18n.GetString("Ueberschrift_Fasteners");

            // Field labels for component type, end type, s-key and description.
            Resources["ComponentTypeString"] = SOLRONIX.i18n.GetString("ComponentType");
            // Label for the placeholder end type field.
            Resources["EndTypeString"] = SOLRONIX.i18n.GetString("EndType");
            // Label for the s-key field.
            Resources["SKeyString"] = SOLRONIX.i18n.GetString("SKey");
            // Label for the long description field.
            Resources["DescriptionString"] = SOLRONIX.i18n.GetString("LongDescription");
            // Text for the s-key fallback control.
            Resources["SKeyFallbackString"] = SOLRONIX.i18n.GetString("Button_SKey_Fallback");

            // Texts for the four dialog buttons.
            Resources["OkString"] = SOLRONIX.i18n.GetString("Button_Okay");
            // Text for the cancel button.
            Resources["CancelString"] = SOLRONIX.i18n.GetString("Button_Cancel");
            // Text for the apply button.
            Resources["ApplyString"] = SOLRONIX.i18n.GetString("Button_Apply");
            // Text for the help button.
            Resources["HelpString"] = SOLRONIX.i18n.GetString("Button_Help");

            // Two grids use the same value heading, so both headers are set.
            ValueHeader.Header = SOLRONIX.i18n.GetString("Heading_Value");
            // Second grid, same heading.
            ValueHeader2.Header = SOLRONIX.i18n.GetString("Heading_Value");

            // Both grids show a column for the value as it appears in the PCF.
            ValueInPcfHeader.Header = SOLRONIX.i18n.GetString("Heading_ValueInPcf");
            // Second grid, same PCF column heading.
            ValueInPcfHeader2.Header = SOLRONIX.i18n.GetString("Heading_ValueInPcf");

        }
        #endregion
    }
}

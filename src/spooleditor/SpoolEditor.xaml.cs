/*
 * Provides a single modeless WPF window, owned by the Revit main window, for browsing spools and
 * sub-spools in a tree and running spool operations such as split points, export, selection and
 * writing values back. The window never calls the Revit API directly from button clicks; each
 * click sets a command and an element or spool list on one static handler, then raises one shared
 * external event, and Revit later runs Execute, which dispatches on the stored command. Because
 * handler state is shared, each click must set its command and data before calling Raise, and a
 * later click can replace both before Revit runs the handler. Closing the window saves its
 * normal-state bounds to Globals and clears the element highlight, and the next window reads those
 * bounds back when its native handle exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using System.Xml.Serialization;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace SOLRONIX
{
    /// <summary>
    /// Interaktionslogik für SpoolEditor.xaml
    /// </summary>

    public partial class SpoolEditor : Window
    {
        /// <summary>
        /// Serializes ShowWindow and CloseWindow so that only one window instance is created or
        /// torn down at a time.
        /// </summary>
        private static readonly object _lock = new();
        private static SpoolEditor? _instance;

        /// <summary>
        /// Static so that every window instance and the single external event share one handler and
        /// the command state stored on it.
        /// </summary>
        private static SpoolEditorRevitHandler _spoolHandler = new SpoolEditorRevitHandler();
        /// <summary>
        /// Created once on first construction and reused afterwards.
        /// </summary>
        private static Autodesk.Revit.UI.ExternalEvent _spoolEvent;
        private static UIApplication _uiapp = null;

        /// <summary>
        /// The view model bound as DataContext; tree selection and the button handlers read it.
        /// </summary>
        private SpoolViewModel _vm;

        /// <summary>
        /// GWL_STYLE selects the window style word for GetWindowLong/SetWindowLong, and
        /// WS_MAXIMIZEBOX is the style bit for the maximize button.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_MAXIMIZEBOX = 0x10000;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Opens the window if none exists, or brings the existing one to the front, so at most one
        /// editor is open.
        /// </summary>
        public static void ShowWindow(UIApplication uiapp)
        {
            lock (_lock)
            {
                if (_instance == null)
                {
                    _instance = new SpoolEditor(uiapp);
                    // Clearing the reference on Closed lets the next ShowWindow call build a fresh
                    // window instead of activating a closed one.
                    _instance.Closed += (sender, e) => _instance = null;
                    _instance.Show();
                }
                else
                {
                    _instance.Activate();
                }
            }
        }

        /// <summary>
        /// Runs while the window is closing; it stores the bounds, then clears the Revit highlight
        /// without closing again.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // RestoreBounds gives the normal-state size and position even when the window is
                // minimized, so those values are the ones saved.
                Globals.SpoolEditorWindowWidth = this.RestoreBounds.Width;
                Globals.SpoolEditorWindowHeight = this.RestoreBounds.Height;

                Globals.SpoolEditorWindowTop = this.RestoreBounds.Top;
                Globals.SpoolEditorWindowLeft = this.RestoreBounds.Left;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }

            // Passes false because the window is already closing; calling Close again from inside
            // Closing is avoided.
            CloseWindow(false);
        }

        /// <summary>
        /// Sends an empty element list with the SetSelection command so the highlight in the active
        /// view is cleared; with close true it also closes the window.
        /// </summary>
        public static void CloseWindow(bool close = true)
        {
            lock (_lock)
            {
                if (_instance != null)
                {
                    try
                    {
                        // Invoke runs the block on the window's own dispatcher thread, which Close
                        // requires.
                        _instance.Dispatcher.Invoke(() =>
                        {
                            // The list must be set before Raise, because Execute reads whatever
                            // list the shared handler holds when Revit runs it.
                            _spoolHandler.SetCommandElementList(new List<Autodesk.Revit.DB.Element>());
                            _spoolHandler.SetCommand(SpoolEditorRevitHandler.Command.SetSelection);
                            _spoolEvent.Raise();
                            if (close) _instance.Close(); // nicht aus Window_Closing erneut schließen
                        });
                    }
                    catch (Exception ex)
                    {
                        Logger.Write(ex, LogLevel.Error);
                    }
                    
                }
            }
        }

        /// <summary>
        /// Private so that windows are only created through ShowWindow; order matters because
        /// strings and buttons need InitializeComponent to have built the named controls.
        /// </summary>
        private SpoolEditor(UIApplication uiapp)
        {
            try
            {
                this.Icon = Buttons.LoadEmbeddedImage("SOLRONIX_icon.ico");
            }
            catch { }

            _uiapp = uiapp;
            InitializeComponent();
            LoadStrings();

            // Sets the owner before the window is shown, so it stays above Revit and minimizes
            // with it.
            SetRevitAsOwner(_uiapp);
            SourceInitialized += Window_SourceInitialized;

            InitialiseIconButtons();

            ReloadSpools.IsEnabled = true;
            PickElement.IsEnabled = true;

            // The ??= keeps one event for the static handler across all window instances rather
            // than creating a new one per window.
            _spoolEvent ??= Autodesk.Revit.UI.ExternalEvent.Create(_spoolHandler); // ein Event für den statischen Handler

            var vm = new SpoolViewModel(_uiapp, _spoolHandler, _spoolEvent, this);
            this.DataContext = vm;
            _vm = vm;

            // Used to expand and select the matching tree node when the view model changes the
            // selection.
            vm.PropertyChanged += ViewModel_PropertyChanged;
        }

        /// <summary>
        /// Setting IsEnabled to true and then to false forces a real change, so IsEnabledChanged
        /// fires for every button even if it was already disabled, and each ends disabled with its
        /// disabled icon.
        /// </summary>
        private void InitialiseIconButtons()
        {
            var buttons = new List<Button>
            {
                AddSplit,
                RemoveSplit,
                ExportButton,
                ReloadSpools,
                PickElement,
                AddToSelection
            };

            foreach (var button in buttons)
            {
                // This first assignment only ensures the following false is a change.
                button.IsEnabled = true;
                button.IsEnabled = false;
            }
        }

        /// <summary>
        /// Swaps a button's image whenever its enabled state changes, using the button name to find
        /// the normal and disabled icon files.
        /// </summary>
        private void Button_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is not Button button) return;

            string btnName = button.Name;

            // ReloadSpools and PickElement map both states to the same image, so their look does
            // not change when disabled.
            var iconMapping = new Dictionary<string, (string normal, string disabled)>
            {
                {"AddSplit", ("splitadd.png", "splitadd_disabled.png")},
                {"RemoveSplit", ("splitremove.png", "splitremove_disabled.png")},
                {"ExportButton", ("export.png", "export_disabled.png")},
                {"ReloadSpools", ("reload.png", "reload.png")},
                {"PickElement", ("pick.png", "pick.png")},
                {"AddToSelection", ("addToSelection.png", "addToSelection_disabled.png")},
            };

            if (iconMapping.TryGetValue(btnName, out var icons))
            {
                // Check whether the Button is active or inactive and select the appropriate icon
                string iconName = button.IsEnabled ? icons.normal : icons.disabled;
                button.Content = ImageHelper.LoadEmbeddedImage(iconName, 16, 16);

                // Adjust size and stretch
                var img = button.Content as Image;
                // Stretch.None keeps the 16 by 16 image at its native size instead of scaling it
                // to the button.
                img.Stretch = Stretch.None;
            }
        }

        /// <summary>
        /// Passes the selected tree item, which may be a spool or a sub-spool, to the view model
        /// and enables the actions that need a selection.
        /// </summary>
        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (DataContext is SpoolViewModel vm)
            {
                // This assignment raises PropertyChanged on the view model, which triggers
                // ViewModel_PropertyChanged below.
                _vm.SelectedSpoolElement = e.NewValue;

                // Enable the Button once a Tree item is selected
                if (AddToSelection is Button)
                {
                    AddToSelection.IsEnabled = true;
                    AddSplit.IsEnabled = true;
                    RemoveSplit.IsEnabled = true;
                    ExportButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Keeps the tree in step when the view model's selected element changes, including changes
        /// made from the Revit side.
        /// </summary>
        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(SpoolViewModel.SelectedSpoolElement))
                return;

            // Deferring with InvokeAsync lets pending tree updates finish before containers are
            // looked up.
            Dispatcher.InvokeAsync(() =>
            {
                object selectedItem = _vm.SelectedSpoolElement;
                if (selectedItem == null) 
                    return;

                // If it is a SubSpoolElement, expand the surrounding SpoolElement
                if (selectedItem is SubSpoolElement sub)
                {
                    // Finds the spool that owns the sub-spool so its node can be expanded, since a
                    // collapsed node has no child containers to select.
                    var parentSpool = _vm.SpoolElements.FirstOrDefault(sp => sp.SubSpools.Contains(sub));
                    
                    if (parentSpool != null)
                    {
                        var spoolContainer = SpoolList.ItemContainerGenerator.ContainerFromItem(parentSpool) as TreeViewItem;
                        if (spoolContainer != null)
                        {
                            spoolContainer.IsExpanded = true; // Expand the SpoolElement itself
                            // Without this layout pass the sub-spool containers may not exist yet,
                            // and SelectTreeViewItem would skip them.
                            spoolContainer.UpdateLayout();    // Triggers layout so that the child container is created
                        }
                    }
                }

                SelectTreeViewItem(SpoolList, selectedItem);
            });
        }

        /// <summary>
        /// Depth-first search of the tree for the container holding targetItem; it returns true
        /// once found, and on the way back up each ancestor on the path is expanded.
        /// </summary>
        private bool SelectTreeViewItem(ItemsControl parent, object targetItem)
        {
            if (parent == null)
                return false;

            parent.ApplyTemplate(); // Template erstellen, Container werden verfügbar

            // UpdateLayout ensures that newly expanded branches are actually created.
            if (parent is TreeViewItem tvi)
            {
                tvi.ApplyTemplate();
                tvi.UpdateLayout();
            }

            // Items whose container has not been generated are skipped, so a target under a
            // collapsed or unrealized node may not be found.
            for (int i = 0; i < parent.Items.Count; i++)
            {
                var item = parent.Items[i];
                if (parent.ItemContainerGenerator.ContainerFromIndex(i) is not TreeViewItem tvItem)
                {
                    continue;
                }

                if (item == targetItem)
                {
                    tvItem.IsSelected = true;
                    tvItem.BringIntoView();
                    tvItem.Focus();
                    return true;
                }

                // Recurses into the child node; expanding it only after a hit leaves branches that
                // do not contain the target unchanged.
                if (SelectTreeViewItem(tvItem, targetItem))
                {
                    tvItem.IsExpanded = true;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Assigns Revit's main window as the native owner via WindowInteropHelper; failures are
        /// logged and the window remains unowned.
        /// </summary>
        private void SetRevitAsOwner(UIApplication uiapp)
        {
            try
            {
                //get main window hwnd from revit
                IntPtr revitHwnd = uiapp.MainWindowHandle;
                // A zero handle means there is no main window to own this one, so the owner is
                // left unset.
                if (revitHwnd == IntPtr.Zero)
                {
                    return;
                }

                // set Revit main window handle as owner
                WindowInteropHelper helper = new WindowInteropHelper(this);
                helper.Owner = revitHwnd;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Runs once the native handle exists: it removes the maximize button, then restores the
        /// saved size and position.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            var hwnd = new WindowInteropHelper((Window)sender).Handle;
            var value = GetWindowLong(hwnd, GWL_STYLE);
            // Clears only the WS_MAXIMIZEBOX bit; for example a style value with bit 0x10000 set
            // keeps all its other bits and loses that one.
            SetWindowLong(hwnd, GWL_STYLE, value & ~WS_MAXIMIZEBOX);

            try
            {
                // Size is restored only when both saved values are positive, so a first start with
                // zeros keeps the XAML size.
                if (Globals.SpoolEditorWindowWidth > 0 && Globals.SpoolEditorWindowHeight > 0)
                {
                    this.Width = Globals.SpoolEditorWindowWidth;
                    this.Height = Globals.SpoolEditorWindowHeight;
                }

                // The test is on width, not position, because Top or Left can legitimately be 0 at
                // a screen edge while a saved width shows that bounds were stored.
                if (Globals.SpoolEditorWindowWidth > 0) // Position wurde beim Schließen mit der Größe gespeichert, auch 0 am Bildschirmrand
                {
                    this.Top = Globals.SpoolEditorWindowTop;
                    this.Left = Globals.SpoolEditorWindowLeft;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Only a selected spool, not a sub-spool, sends its elements to the split-point placement
        /// command.
        /// </summary>
        private void AddSplit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var vm = (SpoolViewModel)DataContext;
                if (vm.SelectedSpoolElement is SpoolElement spool)
                {
                    _spoolHandler.SetCommand(SpoolEditorRevitHandler.Command.PlaceSplitpoint);
                    // The elements are copied to a new list, so later changes to the spool's
                    // collection do not affect the list the handler receives.
                    _spoolHandler.SetCommandElementList(spool.Elements.Cast<Autodesk.Revit.DB.Element>().ToList());

                    _spoolEvent.Raise();
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Queues removal of the selected spool's split points; nothing is raised when the spool
        /// has none.
        /// </summary>
        private void RemoveSplit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var vm = (SpoolViewModel)DataContext;
                if (vm.SelectedSpoolElement is SpoolElement spool)
                {
                    // With an empty split-point list no command is queued, so the handler is not
                    // run.
                    if (!spool.SplitPoints.IsEmpty)
                    {
                        _spoolHandler.SetCommand(SpoolEditorRevitHandler.Command.RemoveSplitPoint);
                        _spoolHandler.SetCommandElementList(spool.SplitPoints.Cast<Autodesk.Revit.DB.Element>().ToList());

                        _spoolEvent.Raise();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Exports a selected spool or sub-spool through the shared handler.
        /// </summary>
        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The command is set before checking the selection; the element list is only
                // replaced when a spool or sub-spool is selected.
                _spoolHandler.SetCommand(SpoolEditorRevitHandler.Command.ExportSelected);

                var vm = (SpoolViewModel)DataContext;

                if (vm.SelectedSpoolElement is SpoolElement spool)
                {
                    var elements = spool.Elements.Cast<Autodesk.Revit.DB.Element>().ToList();
                    _spoolHandler.SetCommandElementList(elements);
                }
                else if (vm.SelectedSpoolElement is SubSpoolElement subSpool)
                {
                    var elements = subSpool.Elements.Cast<Autodesk.Revit.DB.Element>().ToList();
                    _spoolHandler.SetCommandElementList(elements);
                }

                _spoolEvent.Raise();
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Reloads directly on the view model, passing the stored UIApplication, without the
        /// external event.
        /// </summary>
        private void ReloadSpools_Click(object sender, RoutedEventArgs e)
        {
            _vm.ReloadVM(_uiapp);
        }

        /// <summary>
        /// Needs no element list, because the handler works through its SpoolViewModel instead.
        /// </summary>
        private void PickElement_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                
                _spoolHandler.SetCommand(SpoolEditorRevitHandler.Command.PickElement);
                _spoolEvent.Raise();
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Sends the selected spool's or sub-spool's elements to the AddToSelection command,
        /// following the same pattern as export.
        /// </summary>
        private void AddToSelection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _spoolHandler.SetCommand(SpoolEditorRevitHandler.Command.AddToSelection);

                var vm = (SpoolViewModel)DataContext;

                if (vm.SelectedSpoolElement is SpoolElement spool)
                {
                    var elements = spool.Elements.Cast<Autodesk.Revit.DB.Element>().ToList();
                    _spoolHandler.SetCommandElementList(elements);
                }
                else if (vm.SelectedSpoolElement is SubSpoolElement subSpool)
                {
                    var elements = subSpool.Elements.Cast<Autodesk.Revit.DB.Element>().ToList();
                    _spoolHandler.SetCommandElementList(elements);
                }

                _spoolEvent.Raise();
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Writes all spools back to Revit and closes the window from inside the handler once
        /// writing has run.
        /// </summary>
        private void OkayButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var vm = (SpoolViewModel)DataContext;
                // Copies the list of spools, not the spool objects, so the handler iterates a
                // fixed list even if the bound collection changes before Revit runs it.
                var snapshot = new List<SpoolElement>(vm.SpoolElements);

                _spoolHandler.SetCommand(SpoolEditorRevitHandler.Command.WriteSpoolValuesAndClose);
                _spoolHandler.SetSpoolElements(snapshot);
                // The handler needs the window reference to close it after writing; Apply omits
                // this step, so the window stays open.
                _spoolHandler.SetWindowObject(_instance);
                _spoolEvent.Raise();
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Closing this way still runs Window_Closing, which saves the bounds and clears the
        /// highlight.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _instance.Close();
        }

        /// <summary>
        /// Same as Okay, but with WriteSpoolValues and no window reference, so values are written
        /// and the editor stays open.
        /// </summary>
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var vm = (SpoolViewModel)DataContext;
                var snapshot = new List<SpoolElement>(vm.SpoolElements);

                _spoolHandler.SetCommand(SpoolEditorRevitHandler.Command.WriteSpoolValues);
                _spoolHandler.SetSpoolElements(snapshot);

                _spoolEvent.Raise();
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            OpenOnlineDocumentation.Open();
        }

        /// <summary>
        /// Fills visible labels and buttons with localized text; it must run after
        /// InitializeComponent has created these controls.
        /// </summary>
        private void LoadStrings()
        {
            HeadingSpools.Content = i18n.GetString("Heading_Spools");
            HeadingProperties.Content = i18n.GetString("Heading_Properties");
            HeadingValue.Header = i18n.GetString("Heading_Value");

            OkayButton.Content = i18n.GetString("Button_Okay");
            CancelButton.Content = i18n.GetString("Button_Cancel");
            ApplyButton.Content = i18n.GetString("Button_Apply");
            HelpButton.Content = i18n.GetString("Button_Help");
        }
    }

    /// <summary>
    /// Runs spool operations inside Revit's API context: the window stores a command and its data,
    /// raises the external event, and Revit later calls Execute on this object.
    /// </summary>
    public class SpoolEditorRevitHandler : IExternalEventHandler
    {
        public enum Command
        {
            WriteSpoolValues,
            WriteSpoolValuesAndClose,
            SetSelection,
            PlaceSplitpoint,
            RemoveSplitPoint,
            ExportSelected,
            PickElement,
            AddToSelection
        }
        /// <summary>
        /// The last command set; Execute reads it when Revit runs the event, so a later SetCommand
        /// before that replaces it.
        /// </summary>
        private Command _currenCommand;

        /// <summary>
        /// Spool list used by the write commands, and the element list used by every other
        /// element-based command; both stay set until replaced.
        /// </summary>
        List<SpoolElement> _spoolElements;
        List<Autodesk.Revit.DB.Element> _commandElements;

        public SpoolViewModel SpoolViewModel { get; set; }

        private SpoolEditor _spoolEditorWindow;

        public void SetCommand(Command command)
        {
            _currenCommand = command;
        }

        /// <summary>
        /// Called by Revit for each raised event; it dispatches on the stored command and uses the
        /// data stored by the matching setters.
        /// </summary>
        public void Execute(UIApplication app)
        {
            try
            {
                switch (_currenCommand)
                {
                    case Command.WriteSpoolValues:
                        ExecuteWriteSpoolValues(false);
                        break;

                    case Command.WriteSpoolValuesAndClose:
                        ExecuteWriteSpoolValues(true);
                        break;

                    case Command.SetSelection:
                        ExecuteSetSelection(app);
                        break;

                    case Command.PlaceSplitpoint:
                        ExecutePlaceSplitPoint(app);
                        break;

                    case Command.ExportSelected:
                        ExecuteExportSelected();
                        break;

                    case Command.RemoveSplitPoint:
                        ExecuteRemoveSplitPoint(app);
                        break;

                    case Command.PickElement:
                        ExecutePickElement(app);
                        break;

                    case Command.AddToSelection:
                        ExecuteAddToSelection(app);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged here rather than passed back to Revit.
                Logger.Write(ex, LogLevel.Error);
            }
        }

        public string GetName() => "Spool Event Handler";

        public void SetSpoolElements(List<SpoolElement> spoolElements)
        {
            _spoolElements = spoolElements;
        }

        public void SetCommandElementList(List<Autodesk.Revit.DB.Element> elements)
        {
            _commandElements = elements;
        }

        public void SetWindowObject(SpoolEditor window)
        {
            _spoolEditorWindow = window;
        }

        /// <summary>
        /// Writes the stored spools when there are any, then optionally closes the stored window;
        /// with an empty or null list only the close step can happen.
        /// </summary>
        private void ExecuteWriteSpoolValues(bool close = false)
        {
            // Skips writing for a null or empty list so the utility is never called with nothing
            // to write.
            if (_spoolElements != null && _spoolElements.Count > 0)
                SpoolEditorUtils.WriteSpoolValues(_spoolElements);

            // The type pattern also acts as a null check, so Apply, which never sets a window,
            // cannot close one.
            if (close && _spoolEditorWindow is Window)
            {
                try
                {
                    _spoolEditorWindow.Close();
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// Passes the stored elements to VisualizeSelectedElements for the active view; CloseWindow
        /// sends an empty list here when the window is closing.
        /// </summary>
        private void ExecuteSetSelection(UIApplication app)
        {
            var uiDoc = app.ActiveUIDocument;
            var doc = uiDoc.Document;
            var view = doc.ActiveView;

            // Only null returns early; an empty list is still passed on, which is how
            // CloseWindow's clearing call reaches the view.
            if (_commandElements == null) return;
            WorkingView.VisualizeSelectedElements(doc, view, _commandElements);
        }

        /// <summary>
        /// Places split points for the stored elements and passes the SpoolViewModel to the
        /// utility; it does nothing without elements.
        /// </summary>
        private void ExecutePlaceSplitPoint(UIApplication app)
        {
            var uiDoc = app.ActiveUIDocument;
            var doc = uiDoc.Document;

            if (_commandElements == null || _commandElements.Count == 0)
                return;

            SpoolEditorUtils.SplitPipeConnection(app, doc, _commandElements, SpoolViewModel);
        }

        /// <summary>
        /// Builds a PCF file for the stored elements; the null and true arguments are passed as
        /// they stand.
        /// </summary>
        private void ExecuteExportSelected()
        {
            if (_commandElements  == null|| _commandElements.Count == 0)
                return;

            // Runs only when there is at least one element.
            PCF_Builder.BuildPCF(_commandElements, null, true);
        }

        /// <summary>
        /// Deletes the stored split-point elements through the utility, passing the SpoolViewModel
        /// along; an empty list does nothing.
        /// </summary>
        private void ExecuteRemoveSplitPoint(UIApplication app)
        {
            if (_commandElements == null || _commandElements.Count == 0)
                return;

            SpoolEditorUtils.DeleteSplitPoint(app, _commandElements, SpoolViewModel);
        }

        /// <summary>
        /// Needs only the SpoolViewModel, so it returns when that property has not been set.
        /// </summary>
        private void ExecutePickElement(UIApplication app)
        {
            if (SpoolViewModel == null)
                return;

            SpoolEditorUtils.ExecutePickElement(app, SpoolViewModel);
        }

        /// <summary>
        /// Adds the stored elements to the selection in Revit; nothing happens when the list is
        /// null or empty.
        /// </summary>
        private void ExecuteAddToSelection(UIApplication app)
        {
            if (_commandElements == null || _commandElements.Count == 0)
                return;

            SpoolEditorUtils.ExecuteAddElementsToSelection(app, _commandElements);
        }
    }
}

/*
 * Keeps at most one non-modal settings window open, guarded by a static lock and instance field
 * that the Closed handler clears so the next ShowWindow call builds a new window. Each window is
 * owned by Revit's main window, loses its maximize button once its native handle exists, and binds
 * to ConfigManager.Iso after loading. Folder pickers write into those shared settings, digit-only
 * handlers filter numeric input, and OK saves while Cancel reloads before closing.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace SOLRONIX
{
    public partial class IsoSetup : Window
    {
        /// <summary>
        /// Taken by ShowWindow and CloseWindow so that testing and changing _instance happen as one
        /// step.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// The open window, or null when none is open.
        /// </summary>
        private static IsoSetup? _instance;

        // Nur Zahlen erlaubt
        private static readonly Regex IntegerRegex = new Regex("^[0-9]+$");

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// GWL_STYLE selects the window style value for GetWindowLong/SetWindowLong; WS_MAXIMIZEBOX
        /// is the style bit for the maximize button.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_MAXIMIZEBOX = 0x10000;

        public static void ShowWindow(Autodesk.Revit.UI.UIApplication uiapp)
        {
            lock (_lock)
            {
                if (_instance == null)
                {
                    _instance = new IsoSetup(uiapp);

                    // Eventhandler für das Closing setzen
                    _instance.Closed += (sender, e) => _instance = null;
                    _instance.Show(); // nicht-modal, damit Revit nutzbar bleibt

                   
                }

                else
                {
                    // Brings the existing window forward instead of opening a second one.
                    _instance.Activate(); // falls schon offen
                }
            }
                     
        }


        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        public static void CloseWindow()
        {
            lock (_lock)
            {
                if (_instance != null)
                {
                    try
                    {
                        // Close runs on the window's dispatcher thread because a WPF window may
                        // only be closed by the thread that owns it; any exception from that call
                        // is logged, not rethrown.
                        _instance.Dispatcher.Invoke(() => { _instance.Close(); });

                    }
                    catch (Exception ex)
                    {
                        Logger.Write(ex, LogLevel.Error);
                    }
                }

            }
        }

        private IsoSetup(Autodesk.Revit.UI.UIApplication uiapp)
        {
            try
            {
                // A failed icon load is swallowed so the window still opens with the default icon.
                this.Icon = Buttons.LoadEmbeddedImage("SOLRONIX_icon.ico");
            }
            catch
            {

            }

            InitializeComponent();
            // An owned window stays in front of its owner and minimizes with it.
            SetRevitAsOwner(uiapp); // <-- Revit als Owner setzen
            // The style change waits for SourceInitialized because the native handle does not
            // exist yet inside the constructor.
            this.SourceInitialized += Window_SourceInitialized;

            // DataContext sobald das Fenster geladen ist setzen (Stelle sicher dass der Konstruktor von Iso im ConfigManager zuerst fertig ist)
            this.Loaded += (s, e) =>
            {
                // The bindings edit the shared ConfigManager.Iso object directly, so changes exist
                // in memory before Save or Reload is called.
                this.DataContext = ConfigManager.Iso;
            };
        }

        private void SetRevitAsOwner(Autodesk.Revit.UI.UIApplication uiapp)
        {
            try
            {
                IntPtr revitWindowHandle = uiapp.MainWindowHandle;
                // With a zero handle, the window opens without an owner.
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

        // Entfernt maximieren von Fenstern
        private void Window_SourceInitialized(object? sender, EventArgs e)
        {
            IntPtr hwnd = new WindowInteropHelper((Window)sender).Handle;
            int value = GetWindowLong(hwnd, GWL_STYLE);
            // Only the maximize bit is cleared and every other style bit is kept; for example
            // 0x00CF0000 becomes 0x00CE0000.
            SetWindowLong(hwnd, GWL_STYLE, value & ~WS_MAXIMIZEBOX);
        }

        private void SelectProjectFolder_Click(object sender, RoutedEventArgs e)
        {
            string folder = FileDialogHelper.SelectFolder("Wähle den Projektordner");
            // An empty result, as when the dialog is cancelled, leaves the setting unchanged.
            if (!string.IsNullOrEmpty(folder))
            {
                ConfigManager.Iso.ProjectFolder = folder;
                Logger.Write("Projektordner ausgewählt: " + folder, LogLevel.Info);
            }
        }

        private void SelectSaveFolder_Click(object sender, RoutedEventArgs e)
        {
            string folder = FileDialogHelper.SelectFolder("Wähle den Speicherordner");
            if (!string.IsNullOrEmpty(folder))
            {
                ConfigManager.Iso.IsoOutputFolder = folder;
                Logger.Write("Speicherordner ausgewählt: " + folder, LogLevel.Info);
            }
        }

        // -------- Validierung: Nur Ganzzahlen ----------
        private void IntegerOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Each input chunk is tested alone, so a typed "-" or "," is blocked while digits
            // pass.
            e.Handled = !IntegerRegex.IsMatch(e.Text); // lässt nur Zahlen zu
        }

        private void IntegerOnly_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // A paste without string data is refused; string data must be digits only, so "12 "
            // with a trailing space is rejected.
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string text = (string)e.DataObject.GetData(typeof(string));
                if (!IntegerRegex.IsMatch(text))
                {
                    e.CancelCommand(); // abbricht Einfügen falsch formatierter Werte
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Writes the settings edited through the bindings before the window closes.
            ConfigManager.Iso.Save();
            _instance.Close(); // Fenster schließen
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // This discards edits that the bindings have already written into ConfigManager.Iso.
            ConfigManager.Iso.Reload(); // Einstellungen aus IsoSettings.json zurücksetzen
            _instance.Close(); // Fenster schließen ohne zu speichern
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            OpenOnlineDocumentation.Open();
        }
    }
}

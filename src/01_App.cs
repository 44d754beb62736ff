using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Autodesk.Windows;
using SOLRONIX.ElementEditorFolder;
using Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using UIFramework;
using RibbonPanel = Autodesk.Revit.UI.RibbonPanel;
using RibbonItem = Autodesk.Revit.UI.RibbonItem;

namespace SOLRONIX
{
    /// <summary>
    /// Stellt den Einstiegspunkt des PCF Exporter Addins dar.
    /// </summary>
    public class App : IExternalApplication
    {
        private readonly string _ribbonTabName = "SOLRONIX";
        private Dictionary<string, RibbonPanel> _ribbonPanels = new Dictionary<string, RibbonPanel>();
        private Dictionary<string, List<RibbonItem>> _ribbonItems = new Dictionary<string, List<RibbonItem>>();
        private bool _isFamilyDocument = false;
        private bool _isWorkingView = false;
        private bool _lastLicState = false; // Verfolgt den letzten Lizenzstatus
        public static PushButton pbtest1 = null!;

        public static Dictionary<int, Dictionary<string, System.Guid>> Parameters { get; set; } = new Dictionary<int, Dictionary<string, System.Guid>>();

        /// <summary>
        /// Wird beim Start von Revit aufgerufen.
        /// </summary>
        public Result OnStartup(UIControlledApplication uiApp)
        {
            if (!Globals.Initialize(uiApp))
                return Result.Failed; // Stoppt den Start von SOLRONIX-Funktionen, falls keine gültige Revit-Version erkannt wird
            // Logger
            Logger.Initialize(uiApp);
            Logger.Write("Logger initalisiert", LogLevel.Info);

            i18n.SetLanguage(uiApp);
            FileManager.Initialize(uiApp);
            var settings = ConfigManager.Iso;
            ConfigurationManager.DeserializeAll();
            FamilyCacheHelper.InitializeCache();

            // RibbonTab erstellen
            Logger.Write($"RibbonTab '{_ribbonTabName}' erstellen", LogLevel.Debug);
            try
            {
                uiApp.CreateRibbonTab(_ribbonTabName);
            }
            catch
            {
                // Ignorieren wenn RibbonTab schon vorhanden ist
            }

            // RibbonPanels erstellen
            Logger.Write("RibbonPanels erstellen", LogLevel.Debug);
            AddRibbonPanel(uiApp, "Support", i18n.GetString("PanelName_Support"));
            AddRibbonPanel(uiApp, "License", i18n.GetString("PanelName_License"));
            AddRibbonPanel(uiApp, "Home", i18n.GetString("PanelName_Home"));
            AddRibbonPanel(uiApp, "ModelSetup", i18n.GetString("PanelName_ModelSetup"));
            AddRibbonPanel(uiApp, "Isometrics", i18n.GetString("PanelName_Isometrics"));

            // Buttons definieren und zu den Panels hinzufügen
            Logger.Write("Buttons hinzufügen", LogLevel.Debug);

            // Support Panel
            AddSplitButtonToPanel("Support", "support", false, new List<PushButtonData>
            {
                Buttons.CreatePushbuttonWithIcon("SOLRONIXHelp", i18n.GetString("RibbonButtonText_OnlineDocumentation"), $"SOLRONIX.OpenOnlineDocumentation", $"", "", "SOLRONIX.png"),
                Buttons.CreatePushbuttonWithIcon("BugReport", i18n.GetString("RibbonButtonText_ReportBug"), $"Security.OpenBugReport", $"", "", $"BugReport.png"),
            });

            // License Panel
            AddButtonsToPanel("License", new List<PushButtonData>
            {
                Buttons.CreatePushbuttonWithIcon("manageLicenser2p", i18n.GetString("RibbonButtonText_ManageLicense"), $"Security.OpenLicenseManager", $"", "", $"generateUID.png"),
            });
            
            // Home Panel
            AddButtonsToPanel("Home", new List<PushButtonData>
            {
                Buttons.CreatePushbuttonWithIcon("ButtonHomeView", i18n.GetString("RibbonButtonText_WorkingView"), $"SOLRONIX.GoToWorkingView", $"", "", $"HomeView.png"),
            });

            // ModelSetup Panel
            AddButtonsToPanel("ModelSetup", new List<PushButtonData>
            {
                Buttons.CreatePushbuttonWithIcon("SetupElements", i18n.GetString("RibbonButtonText_SetupElements"), $"SOLRONIX.SetupElements", $"", "", $"setupElements.png"),
                Buttons.CreatePushbuttonWithIcon("SetupEPipeline", i18n.GetString("RibbonButtonText_SetupPipeline"), $"SOLRONIX.SetupPipeline", $"", "", $"setupPipeline.png"),
                Buttons.CreatePushbuttonWithIcon("CheckElements", i18n.GetString("RibbonButtonText_CheckElements"), $"SOLRONIX.CheckModel", $"", "", $"checkElements.png"),
            });

            // Isometrics Panel
            AddButtonsToPanel("Isometrics", new List<PushButtonData>
            {
                Buttons.CreatePushbuttonWithIcon("setupIso", i18n.GetString("RibbonButtonText_SetupIso"), $"SOLRONIX.SetupIso", $"", "", $"setupIso.png"),
                Buttons.CreatePushbuttonWithIcon("createIso", i18n.GetString("RibbonButtonText_CreateIso"), $"SOLRONIX.GenerateIsoCommand", $"", "", $"createIso.png"),
            });

            // Events innerhalb der Funktion abonnieren
            Logger.Write("Events abonnieren", LogLevel.Debug);
            uiApp.ControlledApplication.ApplicationInitialized += OnApplicationInitialized;
            uiApp.ViewActivated += OnViewActivated;
            uiApp.ControlledApplication.DocumentOpened += this.OnDocumentOpened;
            uiApp.ControlledApplication.DocumentClosing += this.OnDocumentClosing;
            uiApp.ApplicationClosing += OnApplicationClosing;
            uiApp.Idling += OnIdling;
            return Result.Succeeded;
        }

        /// <summary>
        /// Wird beim Beenden von Revit aufgerufen.
        /// </summary>
        public Result OnShutdown(UIControlledApplication uiApp)
        {
            Logger.Write("Events deabonnieren", LogLevel.Debug);
            // Events deabonnieren
            uiApp.ControlledApplication.ApplicationInitialized -= OnApplicationInitialized;
            uiApp.ViewActivated -= OnViewActivated;
            uiApp.ControlledApplication.DocumentOpened -= this.OnDocumentOpened;
            uiApp.ControlledApplication.DocumentClosing -= this.OnDocumentClosing;
            uiApp.ApplicationClosing -= OnApplicationClosing;
            uiApp.Idling -= OnIdling;

            // SpoolEditor explizit schließen
            SpoolEditor.CloseWindow();

            Logger.Write("Resourcen freigegeben. Revit wird beendet", LogLevel.Debug);

            return Result.Succeeded;
        }

        public static void OnApplicationClosing(object sender, ApplicationClosingEventArgs e)
        {
        }

        private void OnApplicationInitialized(object sender, ApplicationInitializedEventArgs e)
        {
            var uiCtrlApp = sender as Autodesk.Revit.ApplicationServices.Application;
            var revitUserName = uiCtrlApp.LoginUserId;
            LicenseService.StartInitialSnapshotCreation();
            Logger.Write("Revit initialisiert", LogLevel.Info);
        }

        private void OnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            var uiCtrlApp = sender as UIApplication;

            if (e.Status != RevitAPIEventStatus.Succeeded || uiCtrlApp == null)
                return;

            View view = e.CurrentActiveView;
            Document doc = e.Document;

            if (view == null || doc == null)
                return;

            _isFamilyDocument = doc.IsFamilyDocument;
            _isWorkingView = WorkingView.IsCurrentViewWorkingView(view);

            HandleRibbonPanel();
        }

        private void HandleRibbonPanel()
        {
            // Alle Panels einmal ausblenden
            _ribbonPanels.Values.ToList().ForEach(p => p.Visible = false);

            // Alle Buttons initial deaktivieren
            _ribbonItems.Values.ToList().ForEach(
                items => items.ForEach(
                    i => i.Enabled = false)
                );

            bool licStatus;

            if (_isFamilyDocument)
            {
                RibbonTab targetTab = RevitRibbonControl.RibbonControl.FindTab(_ribbonTabName);
                if (targetTab.IsVisible)
                {
                    Logger.Write("Familiendokument aktiv, 'SOLRONIX-Tab' wird ausgeblendet", LogLevel.Warning);
                    targetTab.IsVisible = false;  // Tab ausblenden
                }

                // Offene Fenster schließen
                CloseWindows();
            }
            else
            {
                RibbonTab targetTab = RevitRibbonControl.RibbonControl.FindTab(_ribbonTabName);

                // Falls der Tab nicht sichtbar ist, einblenden
                if (!targetTab.IsVisible)
                {
                    Logger.Write("Projektdokument aktiv, 'SOLRONIX-Tab' wird eingeblendet", LogLevel.Debug);
                    targetTab.IsVisible = true;  // Tab einblenden
                }

                // Prüfen, ob die Lizenz aktiv ist
                licStatus = LicenseService.IsLicenseActive();
                if (!licStatus)
                {
                    _ribbonPanels["License"].Visible = true;
                    _ribbonPanels["Support"].Visible = true;
                    _ribbonItems["License"].ForEach(i => i.Enabled = true);
                    _ribbonItems["Support"].ForEach(i => i.Enabled = true);
                }
                else if (!_isWorkingView)
                {
                    _ribbonPanels["License"].Visible = true;
                    _ribbonItems["License"].ForEach(i => i.Enabled = true);
                    _ribbonPanels["Home"].Visible = true;
                    _ribbonPanels["Support"].Visible = true;
                    _ribbonItems["Home"].ForEach(i => i.Enabled = true);
                    _ribbonItems["Support"].ForEach(i => i.Enabled = true);

                    CloseWindows();
                }
                else
                {
                    _ribbonPanels.Where(p => p.Key != "Home").Select(kv => kv.Value).ToList().ForEach(p => p.Visible = true); 
                    _ribbonItems.Where(kv => kv.Key != "Home").ToList().ForEach(kv => kv.Value.ForEach(i => i.Enabled = true));
                }
            }
        }

        private void OnIdling(object sender, IdlingEventArgs e)
        {
            // Bei Änderung des Lizenzstatus die Ribbon-Panels aktualisieren
            if (_lastLicState != LicenseService.IsLicenseActive())
            {
                HandleRibbonPanel();
                _lastLicState = LicenseService.IsLicenseActive(); // Update den letzten Status
            }
        }

        private void CloseWindows()
        {
            SpoolEditor.CloseWindow();
            GenerateIso.CloseWindow();
            IsoSetup.CloseWindow();
        }

        private void OnDocumentOpened(object sender, DocumentOpenedEventArgs e)
        {
            if (e.Status == RevitAPIEventStatus.Succeeded)
                Logger.Write("Dokument geöffnet: " + e.Document.PathName, LogLevel.Debug);
        }

        private void OnDocumentClosing(object sender, Autodesk.Revit.DB.Events.DocumentClosingEventArgs e)
        {
            Logger.Write("Dokument geschlossen: " + e.Document.PathName, LogLevel.Debug);
            try
            {
                // Remove viewId from dictionary by docKey
                var docKey = WorkingView.GetDocKey(e.Document);
                WorkingView.DocInfos.Remove(docKey);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Hilfsmethode zum Erstellen und Speichern der RibbonPanels.
        /// </summary>
        private void AddRibbonPanel(UIControlledApplication uiApp, string key, string panelName)
        {
            if (!_ribbonPanels.ContainsKey(key))
            {
                try
                {
                    _ribbonPanels[key] = uiApp.CreateRibbonPanel(_ribbonTabName, panelName);
                    Logger.Write($"RibbonPanel '{key}' hinzugefügt", LogLevel.Debug);
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// Hilfsmethode zum Hinzufügen der Buttons zu einem RibbonPanel.
        /// </summary>
        private void AddButtonsToPanel(string panelKey, List<PushButtonData> buttonDataList)
        {
            if (_ribbonPanels.TryGetValue(panelKey, out RibbonPanel panel))
            {
                List<RibbonItem> items = buttonDataList.Select(b => panel.AddItem(b)).ToList();
                _ribbonItems[panelKey] = items;
                Logger.Write($"Buttons für Ribbonpanel '{panelKey}' hinzugefügt", LogLevel.Debug);
            }
        }

        private void AddSplitButtonToPanel(string panelKey, string splitButtonName, bool isSynchronized, List<PushButtonData> buttonDataList)
        {
            if (_ribbonPanels.TryGetValue(panelKey, out RibbonPanel panel))
            {
                SplitButtonData sbData = new SplitButtonData(splitButtonName, splitButtonName);
                SplitButton sb = panel.AddItem(sbData) as SplitButton;
                sb.IsSynchronizedWithCurrentItem = isSynchronized;
                List<RibbonItem> items = buttonDataList.Select(b => sb.AddPushButton(b)).Cast<RibbonItem>().ToList();

                _ribbonItems[panelKey] = items;
                Logger.Write($"Splitbutton '{splitButtonName}' für Ribbonpanel '{panelKey}' hinzugefügt", LogLevel.Debug);
            }
        }
    }

    /// <summary>
    /// Statische Klasse für hinzugefügte Buttons.
    /// </summary>
    public static class Buttons
    {
        public static PushButtonData CreatePushbuttonWithIcon(
            string internalButtonName,
            string buttonText,
            string buttonClass,
            string buttonTooltip,
            string buttonLongDescription,
            string iconPath)
        {
            string assemblyLocation = Assembly.GetExecutingAssembly().Location;

            var buttonData = new PushButtonData(internalButtonName, buttonText, assemblyLocation, buttonClass)
            {
                ToolTip = buttonTooltip,
                LongDescription = buttonLongDescription,
            };

            if (!string.IsNullOrEmpty(iconPath))
            {
                var imageSource = LoadEmbeddedImage(iconPath);
                if (imageSource != null)
                {
                    buttonData.Image = imageSource;
                    buttonData.LargeImage = imageSource;
                    Logger.Write($"Button '{buttonText}' erstellt", LogLevel.Debug);
                }
            }
            return buttonData;
        }

        public static ImageSource LoadEmbeddedImage(string path)
        {
            var resourcePath = $"SOLRONIX.resources.icons.{path}";
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                using (var stream = assembly.GetManifestResourceStream(resourcePath))
                {
                    if (stream == null)
                    {
                        Logger.Write($"Eingebettetes Icon '{path}' wurde nicht gefunden", LogLevel.Error);
                        return null;
                    }

                    if (path.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
                    {
                        var decoder = new IconBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        return decoder.Frames.Count > 0 ? decoder.Frames[0] : null;
                    }
                    else
                    {
                        var decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        return decoder.Frames.Count > 0 ? decoder.Frames[0] : null;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                return null;
            }
        }
    }
}

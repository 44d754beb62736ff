/*
 * Holds process-wide add-in state in static properties: fixed product identifiers, Revit host
 * objects and user/version data captured by Initialize, the current document and view, and window
 * geometry kept for the session. Initialize must run before anything that builds paths from
 * VersionNumber, because it fills that value and then calls CheckFiles. CheckFiles seeds missing
 * config files and a credentials example from embedded resources through GetEmbeddedResourceText,
 * and does not overwrite a file that already exists. Static initializers run in textual order, so
 * AddinBaseDirectory sees the vendor and product names declared above it.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace SOLRONIX
{
    /// <summary>
    /// Globals.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// Copies the Revit host objects and user/version data into the static properties, then
        /// seeds files. It returns true on success and false after any exception. Properties
        /// assigned before a failure keep their values.
        /// </summary>
        internal static bool Initialize(UIControlledApplication uiConApp)
        {
            try
            {
                // The argument is stored before it is checked, so on null UIConApp stays null and
                // the catch block reports the failure.
                UIConApp = uiConApp;

                if (UIConApp == null)
                    throw new ArgumentNullException(nameof(uiConApp), "UIControlledApplication is null.");

                // The UIApplication is not passed in. It is read from the Application property of
                // a newly constructed RibbonItemEventArgs, and a null result is turned into an
                // exception so it reaches the same error dialog.
                UIApp = new RibbonItemEventArgs().Application;

                if (UIApp == null)
                    throw new ArgumentNullException(nameof(UIApp), "UIApplication is null.");

                App = UIApp.Application;

                if (App == null)
                    throw new ArgumentNullException(nameof(App), "Application is null.");

                // These values are read from App once here, and this class does not refresh them
                // afterwards.
                RevitLoginUserId = App.LoginUserId;
                RevitUserName = App.Username;
                VersionNumber = App.VersionNumber;
                SubVersionNumber = App.SubVersionNumber;
                Language = App.Language.ToString();
                MainWindowHandle = UIApp.MainWindowHandle;

                // Must follow the assignments above. CheckFiles builds its paths from
                // VersionNumber, and Path.Combine throws ArgumentNullException on a null part.
                CheckFiles();

                return true;
            }
            catch (Exception ex)
            {
                // Robust handling when Globals initialization fails
                try
                {
                    // The dialog is wrapped in its own try/catch so a UI failure cannot escape
                    // Initialize. The caller still gets false either way.
                    TaskDialog td = new TaskDialog($"{AddinProductName} Initialization Error");
                    td.MainIcon = TaskDialogIcon.TaskDialogIconError;
                    td.MainInstruction = "The Add-In could not be initialized.";
                    td.MainContent = $"Error: {ex.Message}";
                    td.Show();
                }
                catch
                {
                    // fallback: ignore UI errors during initialization failure
                }

                return false;
            }
        }

        /// <summary>
        /// Creates the configs folder under AddinBaseDirectory and VersionNumber. It writes
        /// Source.json and SharedParameterDefinition.json there from embedded resources only when
        /// each file is missing, so existing files keep any edits across restarts.
        /// </summary>
        internal static void CheckFiles()
        {
            string configDir = Path.Combine(AddinBaseDirectory, VersionNumber, "configs");
            string licDir = Path.Combine(AddinBaseDirectory, ".lic");
            // CreateDirectory also creates missing parent folders and does nothing when the folder
            // already exists, so the file writes below have a target.
            Directory.CreateDirectory(configDir);

            string confFilePath = Path.Combine(AddinBaseDirectory, VersionNumber, "configs", "Source.json");

            if (!File.Exists(confFilePath))
            {
                File.WriteAllText(confFilePath, GetEmbeddedResourceText("Source.json"));
            }

            string spFilePath = Path.Combine(AddinBaseDirectory, VersionNumber, "configs", "SharedParameterDefinition.json");

            if (!File.Exists(spFilePath))
            {
                File.WriteAllText(spFilePath, GetEmbeddedResourceText("SharedParameterDefinition.json"));
            }

            string credsFile = Path.Combine(AddinBaseDirectory, ".lic", "Creds.dat");
            string credsFileTemp = Path.Combine(AddinBaseDirectory, ".lic", "temp", "Creds.txt");

            // Copy the Creds-example only when neither the utility folder nor any credential was previously created
            if (!File.Exists(credsFile) && !File.Exists(credsFileTemp))
            {
                // The temp folder under .lic needs its own CreateDirectory call, because only the
                // configs folder was created above.
                Directory.CreateDirectory(Path.GetDirectoryName(credsFileTemp));
                File.WriteAllText(credsFileTemp, GetEmbeddedResourceText("Creds.txt"));
            }
        }

        /// <summary>
        /// Returns the text of the first manifest resource whose name ends with resourceName,
        /// compared case-insensitively. For example, "Source.json" matches a full name such as
        /// "Assembly.Resources.Source.json". Returns null for a blank name, when nothing matches,
        /// or when no stream is returned.
        /// </summary>
        public static string? GetEmbeddedResourceText(string resourceName)
        {
            if (string.IsNullOrWhiteSpace(resourceName))
                return null;

            var asm = Assembly.GetExecutingAssembly();

            // Find matching resource
            var fullName = asm.GetManifestResourceNames()
                              .FirstOrDefault(r => r.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase));

            if (fullName == null)
                return null;

            // The using declarations dispose the stream and the reader when the method returns,
            // after ReadToEnd has consumed the whole resource.
            using var stream = asm.GetManifestResourceStream(fullName);
            if (stream == null)
                return null;

            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// The AppCategory.
        /// </summary>
        public static string AppCategory { get; private set; } = "DALMEVIK";

        /// <summary>
        /// The AppName.
        /// </summary>
        public static string AppName { get; private set; } = "SOLRONIX";

        /// <summary>
        /// The AddinVendorName.
        /// </summary>
        internal static string AddinVendorName { get; private set; } = "DALMEVIK";

        /// <summary>
        /// The AddinProductName.
        /// </summary>
        internal static string? AddinProductName { get; private set; } = "SOLRONIX";

        /// <summary>
        /// The AddinLongProductName.
        /// </summary>
        internal static string? AddinLongProductName { get; private set; } = "SOLRONIX";

        /// <summary>
        /// The AddinDescription.
        /// </summary>
        internal static string? AddinDescription { get; private set; } = "Description";

        /// <summary>
        /// The AddinVersionNumber.
        /// </summary>
        internal static string? AddinVersionNumber { get; private set; } = Assembly.GetExecutingAssembly().GetName().Version?.ToString();

        /// <summary>
        /// The AddinRootNameSpace.
        /// </summary>
        internal static string AddinRootNameSpace { get; private set; } = "SOLRONIX";

        public static string? LastSelectedPcfExportPath { get; set; }
        /// <summary>
        /// Window geometry for three windows, held in static properties for the session. Each value
        /// starts at 0 until a caller assigns it.
        /// </summary>
        public static double SpoolEditorWindowTop { get; set; } = 0;
        public static double SpoolEditorWindowLeft { get; set; } = 0;
        public static double SpoolEditorWindowWidth { get; set; } = 0;
        public static double SpoolEditorWindowHeight { get; set; } = 0;
        public static double ElementEditorWindowTop { get; set; } = 0;
        public static double ElementEditorWindowLeft { get; set; } = 0;
        public static double ElementEditorWindowWidth { get; set; } = 0;
        public static double ElementEditorWindowHeight { get; set; } = 0;
        public static double ChooseWindowTop { get; set; } = 0;
        public static double ChooseWindowLeft { get; set; } = 0;
        public static double ChooseWindowWidth { get; set; } = 0;
        public static double ChooseWindowHeight { get; set; } = 0;

        /// <summary>
        /// The AddinBaseDirectory.
        /// </summary>
        internal static string AddinBaseDirectory { get; private set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AddinVendorName, AddinProductName);

        /// <summary>
        /// Recomputed on every read from the current ConfigManager.Iso.Tolerance divided by 304.8.
        /// For example, a tolerance of 3.048 gives 0.01.
        /// </summary>
        internal static double XYZTolerance => ConfigManager.Iso.Tolerance / 304.8;

        /// <summary>
        /// The current Document.
        /// </summary>
        public static Document? CurrentDocument { get; set; }

        /// <summary>
        /// The current View.
        /// </summary>
        public static View? CurrentView { get; set; }

        /// <summary>
        /// The current UIDocument.
        /// </summary>
        internal static UIDocument? CurrentUIDocument { get; set; }

        /// <summary>
        /// The current UIControlledApplication.
        /// </summary>
        internal static UIControlledApplication? UIConApp { get; set; }

        /// <summary>
        /// The current UIApplication.
        /// </summary>
        internal static UIApplication? UIApp { get; set; }

        /// <summary>
        /// The current Application.
        /// </summary>
        internal static Application? App { get; set; }

        /// <summary>
        /// The current MainWindowHandle.
        /// </summary>
        internal static nint MainWindowHandle { get; set; }

        /// <summary>
        /// Revit version number.
        /// </summary>
        internal static string? VersionNumber { get; set; }

        /// <summary>
        /// Revit sub version number.
        /// </summary>
        internal static string? SubVersionNumber { get; set; }

        /// <summary>
        /// Revit Sprache.
        /// </summary>
        internal static string? Language { get; set; }

        /// <summary>
        /// The current RevitLoginUserId
        /// </summary>
        internal static string? RevitLoginUserId { get; set; }

        /// <summary>
        /// The current RevitUserName
        /// </summary>
        internal static string? RevitUserName { get; set; }

        /// <summary>
        /// The LogLevelDebug.
        /// </summary>
        internal static LogLevel LogLevelDebug { get; private set; } = LogLevel.Debug;

        /// <summary>
        /// The LogLevelRelease.
        /// </summary>
        internal static LogLevel LogLevelRelease { get; private set; } = LogLevel.Debug;

        /// <summary>
        /// The MaxLogFiles.
        /// </summary>
        internal static int MaxLogFiles { get; private set; } = 10;

        /// <summary>
        /// Screen DPI.
        /// </summary>
        internal static int ScreenDpi { get; set; }

        /// <summary>
        /// Unlike VersionNumber, this property is not set by Initialize, so it stays null until a
        /// caller assigns it.
        /// </summary>
        public static string RevitVersion { get; set; }
    }
}
